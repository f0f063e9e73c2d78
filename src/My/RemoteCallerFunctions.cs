/*
 * Translates SharePoint list field values to and from text for remote calls, and the public pair
 * adds a Base64 layer on top. Both directions choose their conversion by field type, so they must
 * agree on each type's text form: dates travel as UTC, booleans as the integers 0 and 1, and Guids
 * in the braced "B" format. Types without a case of their own stay plain text in both directions.
 */
using Microsoft.SharePoint;
using System;
using System.Linq;

namespace My
{
    public static class RemoteCallerFunctions
    {
        /// <summary>
        /// A null value returns null from the string step before the Base64 conversion runs.
        /// </summary>
        public static String GetListItemStringValueBase64FromObject(SPFieldType spFieldType, object value)
        {
            return GetListItemStringValueFromObject(spFieldType, value).ConvertToBase64String();
        }

        private static String GetListItemStringValueFromObject(SPFieldType spFieldType, object value)
        {
            String result = "";
            if (value == null)
            {
                return null;
            }
            switch (spFieldType)
            {
                case SPFieldType.Integer:
                case SPFieldType.Text:
                case SPFieldType.Note:
                case SPFieldType.Counter:
                case SPFieldType.Lookup:
                case SPFieldType.Number:
                case SPFieldType.URL:
                case SPFieldType.Computed:
                case SPFieldType.File:
                case SPFieldType.Attachments:
                case SPFieldType.User:
                case SPFieldType.ModStat:
                    // These types are sent as plain text, but on the way back only Integer,
                    // Counter and Number are parsed again.
                    result = value.ToString<object>();
                    break;
                case SPFieldType.DateTime:
                    DateTime dt = (DateTime)value;
                    // ToUniversalTime shifts a Local or Unspecified value to UTC, so 10:00 local
                    // at UTC+2 is sent as 08:00. The reverse path relies on this and marks parsed
                    // dates as UTC. The text uses the current culture's default date format.
                    result = dt.ToUniversalTime().ToString();
                    break;
                case SPFieldType.ContentTypeId:
                    result = value.ToString<object>();
                    break;
                case SPFieldType.Guid:
                    // Parsing and reformatting turns any accepted Guid spelling into the braced
                    // "B" form with hyphens.
                    result = value.ToString<object>().TryParse<System.Guid>().Value.ToString("B");
                    break;
                case SPFieldType.Boolean:
                    // Booleans are sent as numbers: true becomes "1" and false becomes "0".
                    result = Convert.ToInt32((Boolean)value).ToString<Int32>();
                    break;
                default:
                    result = value.ToString<object>();
                    break;
            }
            return result;
        }

        public static object GetListItemObjectValueFromStringBase64(SPFieldType spFieldType, String stringValue)
        {
            // The Base64 text is decoded first, and then the field type decides how the decoded
            // string becomes an object.
            return GetListItemObjectValueFromString(spFieldType, stringValue.ConvertFromBase64String());
        }

        /// <summary>
        /// The field type decides the returned type: Int32 for Integer and Counter, Decimal for
        /// Number, and SPContentTypeId for ContentTypeId; an empty value gives null. Text-like
        /// types keep the string.
        /// </summary>
        private static object GetListItemObjectValueFromString(SPFieldType spFieldType, String stringValue)
        {
            switch (spFieldType)
            {
                case SPFieldType.Text:
                case SPFieldType.Note:
                case SPFieldType.Lookup:
                case SPFieldType.URL:
                case SPFieldType.Computed:
                case SPFieldType.File:
                case SPFieldType.Attachments:
                case SPFieldType.User:
                case SPFieldType.ModStat:
                    return stringValue;
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return stringValue.TryParse<Int32>();
                case SPFieldType.DateTime:
                    // Dates arrive in UTC and are marked so.
                    DateTime? dateTime = stringValue.TryParse<DateTime>();
                    // A failed parse returns the null unchanged instead of a DateTime.
                    return dateTime == null ? dateTime : DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
                case SPFieldType.ContentTypeId:
                    return new SPContentTypeId(stringValue);
                case SPFieldType.Number:
                    return stringValue.TryParse<System.Decimal>();
                case SPFieldType.Guid:
                    return stringValue.TryParse<System.Guid>();
                case SPFieldType.Boolean:
                    return stringValue.TryParse<Boolean>();
                default:
                    return stringValue;
            }
        }
    }
}
