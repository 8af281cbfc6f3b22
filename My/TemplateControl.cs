using System;
using System.Linq;
using System.Web.UI;
namespace My
{
    /// <summary>
    /// Create an ITemplate from the provided data
    /// </summary>
    public class TemplateControl : ITemplate
    {
        Control[] mControls;

        /// <summary>
        /// Create the template.
        /// </summary>
        /// <param name="controls">Controls to include in the template</param>
        public TemplateControl(Control[] controls)
        {
            mControls = controls;
        }
        
        public void InstantiateIn(Control container)
        {
            Array.ForEach(mControls,
                it =>
                {
                    container.Controls.Add(it);
                });
        }
    }
}
