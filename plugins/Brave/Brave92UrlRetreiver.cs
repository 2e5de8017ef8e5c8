/*
 * Supplies the current page URL of Brave windows in the version range that starts where the
 * Brave89 retriever's range ends. Brave92UrlRetreiver checks the process name and version, then
 * Brave92Automation follows a UI Automation path to the address edit box. This path has one more
 * pane level than the Brave89 path. The field text is parsed into a URI, whose host and full
 * string fill the document group and document name. Exceptions are logged and produce no document.
 */
using System;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Plugins.Common;

namespace Plugins.Brave
{
    [DocumentRetreiver(
        CallOrder = 3,
        DocumentCacheOption = DocumentCacheOption.DocumentRequired)]
    public class Brave92UrlRetreiver : IDocumentRetreiver
    {
        private readonly ILogger<Brave92UrlRetreiver> _log;
        private readonly Brave92Automation brave92Automation;

        public Brave92UrlRetreiver(ILoggerFactory loggerFactory)
        {
            _log = loggerFactory.CreateLogger<Brave92UrlRetreiver>();
            brave92Automation = new Brave92Automation(loggerFactory);
        }

        /// <summary>
        /// An exception from the automation walk is logged through this class's logger and becomes
        /// a null result instead of reaching the caller.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (IsSupportedApplication(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
            {
                try
                {
                    return brave92Automation.GetDocumentFromProcess(application.WindowHandle);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Get document from process");
                }
            }
            return null;
        }

        /// <summary>
        /// The range is inclusive at table value 17 and exclusive at table value 11. A null version
        /// makes both comparisons false, so the window is not supported.
        /// </summary>
        private static bool IsSupportedApplication(string processName, int? productMajorVersion, string windowTitle)
        {
            return BraveHelpers.IsBraveProcess(processName) &&
                   productMajorVersion >= ConstantTable.bz(17) &&
                   productMajorVersion < ConstantTable.bz(11);
        }
    }

    /// <summary>
    /// Holds the route to the address field: four panes, a toolbar, a group and an edit control,
    /// matched in that order.
    /// </summary>
    public class Brave92Automation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath _path;
        private readonly ILogger<Brave92Automation> _log;

        public Brave92Automation(ILoggerFactory loggerFactory)
        {
            _log = loggerFactory.CreateLogger<Brave92Automation>();
            _path = new AutomationPath(
                new[]
                {
                    new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                    new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                    new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                    new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                    new AutomationNodeRule(UIAComWrapper.ControlType.ToolBar),
                    new AutomationNodeRule(UIAComWrapper.ControlType.Group),
                    new AutomationNodeRule(UIAComWrapper.ControlType.Edit),
                },
                _log,
                true);
        }

        /// <summary>
        /// Reports only whether the path resolves for the window. It reads no text.
        /// </summary>
        public bool TestRules(IntPtr windowHandle)
        {
            _log.LogDebug("TestRules triggered for Brave92 DocumentRetreiver");
            return _path.TestPath(windowHandle);
        }

        /// <summary>
        /// A null result from ParseDocumentUrl yields no document. Otherwise the host groups the
        /// URL and the full string names it.
        /// </summary>
        public DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
        {
            var uri = BraveHelpers.ParseDocumentUrl(_path.GetTextValue(windowHandle));
            if (uri != null)
            {
                return new DocumentInfo()
                {
                    DocumentGroupName = uri.Host,
                    DocumentName = uri.ToString(),
                    DocumentType = SystemDocumentTypes.Url
                };
            }
            return null;
        }
    }
}
