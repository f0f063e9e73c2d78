/*
 * Converts SharePoint list item field values to and from text according to the field's
 * SPFieldType, for the list handlers in RemoteCallerClientFunctions. Outgoing values are formatted
 * by type and then Base64-encoded. Incoming Base64 strings are decoded first and then parsed into
 * a typed object.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using JalroVan;

namespace RemoteCallerWrapper {
	public static class RemoteCallerFunctions {
		public static String GetListItemStringValueBase64FromObject(SPFieldType spFieldType, Object value) {
			return Shared.ConvertToBase64String(RemoteCallerFunctions.GetListItemStringValueFromObject(spFieldType, value));
		}
		static String GetListItemStringValueFromObject(SPFieldType spFieldType, Object value) {
			var result = "";
			// A null field value gives null before Base64 encoding.
			if(value == null)
				return null;
			switch(spFieldType) {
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
					result = Shared.ToString<Object>(value);
					break;
				case SPFieldType.DateTime:
					var dateTimeValue = (DateTime)value;
					// Local times are shifted to UTC before formatting, and ToString() uses the
					// current culture's default DateTime format.
					result = dateTimeValue.ToUniversalTime().ToString();
					break;
				case SPFieldType.ContentTypeId:
					result = Shared.ToString<Object>(value);
					break;
				case SPFieldType.Guid:
					// Format "B" writes the GUID as hyphenated hex digits enclosed in braces.
					result = Shared.TryParse<Guid>(Shared.ToString<Object>(value)).Value.ToString("B");
					break;
				case SPFieldType.Boolean:
					// Booleans are sent as 1 for true and 0 for false.
					result = Shared.ToString<Int32>(Convert.ToInt32((Boolean)value));
					break;
				default:
					result = Shared.ToString<Object>(value);
					break;
			}
			return result;
		}
		public static Object GetListItemObjectValueFromStringBase64(SPFieldType spFieldType, String stringValue) {
			return GetListItemObjectValueFromString(spFieldType, Shared.ConvertFromBase64String(stringValue));
		}
		static Object GetListItemObjectValueFromString(SPFieldType spFieldType, String stringValue) {
			switch(spFieldType) {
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
					// The TryParse result is returned without taking .Value, so a null result is
					// passed on as null instead of throwing.
					return Shared.TryParse<Int32>(stringValue);
				case SPFieldType.DateTime:
					// Dates arrive in UTC and are marked so.
					var resultDateTime = Shared.TryParse<DateTime>(stringValue);
					return resultDateTime == null ? resultDateTime : DateTime.SpecifyKind(resultDateTime.Value, DateTimeKind.Utc);
				case SPFieldType.ContentTypeId:
					return new SPContentTypeId(stringValue);
				case SPFieldType.Number:
					// Unlike the Integer, Counter, Guid and Boolean cases, .Value is taken here.
					return Shared.TryParse<Decimal>(stringValue).Value;
				case SPFieldType.Guid:
					return Shared.TryParse<Guid>(stringValue);
				case SPFieldType.Boolean:
					return Shared.TryParse<Boolean>(stringValue);
			}
			// Field types not listed above, such as Choice, keep the decoded text.
			return stringValue;
		}
	}
}
