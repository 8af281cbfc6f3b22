using System;
using System.Linq;
using System.Collections.Generic;
using System.Web.UI;

namespace My
{
    /// <summary>
    /// Methods for simple store static variables in ASP.Net
    /// StateBag LOST after closing window.
    /// Static variables persist while iis recreate application pool.
    /// </summary>
    /// <typeparam name="T">Type of any ASP.Net control for set and get</typeparam>
    public class AspStaticVariablesManager<T> where T : Control
    {
        string mViewStateParameterName;
        public void SetVariables(StateBag viewState, T thisControl)
        {
            mViewStateParameterName = GetType().FullName;
            // A postback keeps the identifier of its view state, so its entry is replaced, not added.
            var variablesGuid = Shared.TryParse<Guid>(GetVariablesGuid(viewState)) ?? Guid.NewGuid();
            var variablesGuidString = variablesGuid.ToString("N");

            viewState[mViewStateParameterName] = variablesGuidString;
            mStaticVariables[variablesGuid] = thisControl;
        }

        public T GetVariables(StateBag viewState)
        {
            return GetVariables(GetVariablesGuid(viewState));
        }

        public T GetVariables(string variablesGuidString)
        {
            var variablesGuid = Shared.TryParse<Guid>(variablesGuidString);

            return GetVariables(variablesGuid ?? Guid.Empty);
        }

        public T GetVariables(Guid variablesGuid)
        {
            return !mStaticVariables.Keys.Contains(variablesGuid) ? null : mStaticVariables[variablesGuid];
        }

        public string GetVariablesGuid(StateBag viewState)
        {
            return !viewState.Keys.Cast<object>().Contains(mViewStateParameterName) ? null : Shared.ToString(viewState[mViewStateParameterName]);
        }

        Dictionary<Guid, T> mStaticVariables = new Dictionary<Guid, T>();
    }
}
