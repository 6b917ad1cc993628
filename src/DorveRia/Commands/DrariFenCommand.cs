using Rhino;
using Rhino.Commands;
using Rhino.UI;
using DorveRia.UI;

namespace DorveRia.Commands
{
    /// <summary>
    /// DrariFen — opens the DrariFen panel (the way back when it is not visible).
    /// </summary>
    public class DrariFenCommand : Command
    {
        /// <summary>
        /// Opening by id also brings the panel back after the user has closed it.
        /// </summary>
        public override string EnglishName => "DrariFen";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The command reports success whether or not the panel actually shows; DrariFenDiag
            // checks visibility.
            Panels.OpenPanel(DrariFenPanel.PanelId);
            return Result.Success;
        }
    }
}
