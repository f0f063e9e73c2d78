/*
 * Ties a control to a fresh GUID stored in view state, so a later postback can find the same
 * control object kept in this manager's dictionary. SetVariables writes the GUID and stores the
 * control, and GetVariables reads the GUID back (from view state, a string or a Guid) and returns
 * the stored control, or default(T) when none matches.
 */
namespace JalroVan {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI.WebControls;
    using System.Web.UI;

    public class AspStaticVariablesManager<T> where T : System.Web.UI.Control
    {
        private string mViewStateParameterName;
        private Dictionary<Guid, T> mStaticVariables = new Dictionary<Guid, T>();

        public void SetVariables(System.Web.UI.StateBag viewState, T thisControl)
        {
            // The key is the full closed generic type name, so managers for different T use
            // different view-state keys.
            mViewStateParameterName = GetType().FullName;
            Guid lGuid = Guid.NewGuid();
            string lGuidString = lGuid.ToString("N");
            viewState[mViewStateParameterName] = lGuidString;
            // Each call adds a new entry, and earlier entries stay in the dictionary.
            mStaticVariables[lGuid] = thisControl;
        }

        public T GetVariables(System.Web.UI.StateBag viewState)
        {
            return GetVariables(GetVariablesGuid(viewState));
        }

        public T GetVariables(string variablesGuidString)
        {
            // An unparseable string falls back to Guid.Empty, which no NewGuid key matches, so
            // default(T) is returned.
            return GetVariables(Shared.TryParse<Guid>(variablesGuidString) ?? Guid.Empty);
        }

        public T GetVariables(Guid variablesGuid)
        {
            if (!mStaticVariables.Keys.Contains(variablesGuid)) return default(T);
            return mStaticVariables[variablesGuid];
        }

        public string GetVariablesGuid(System.Web.UI.StateBag viewState)
        {
            // Returns null when this view state holds no key from SetVariables.
            if (!viewState.Keys.Cast<object>().Contains(mViewStateParameterName)) return null;
            return Shared.ToString<object>(viewState[mViewStateParameterName]);
        }

    }
}
