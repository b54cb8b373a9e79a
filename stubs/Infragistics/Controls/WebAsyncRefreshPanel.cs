// Stand-in for Infragistics NetAdvantage ASP.NET WebAsyncRefreshPanel (Infragistics.WebUI.Misc): a plain
// Panel; without asynchronous refresh the linked triggers are only remembered. Written from the callers in
// this repository.
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Infragistics.WebUI.Misc
{
    public class WebAsyncRefreshPanel : Panel
    {
        private readonly List<string> triggers = new List<string>();

        public void AddLinkedRequestTrigger(string controlId)
        {
            triggers.Add(controlId);
        }
    }
}
