/*
 * Supplies the current page URL of Brave windows whose major version lies in one half-open range
 * of table values. Brave89UrlRetreiver filters by process name and version, then asks
 * Brave89Automation to follow a fixed UI Automation path to the address edit box. The text found
 * there is parsed into a URI. The URI's host becomes the document group and its full string
 * becomes the document name, typed as a URL. Exceptions are written to the application log and
 * produce no document.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Plugins.Common;

namespace Plugins.Brave
{
    [DocumentRetreiver(
        CallOrder = 3,
        DocumentCacheOption = DocumentCacheOption.DocumentRequired)]
    public class Brave89UrlRetreiver : IDocumentRetreiver
    {
        private Brave89Automation brave89Automation;
        private ILogger<Brave89UrlRetreiver> log;

        public Brave89UrlRetreiver(ILoggerFactory loggerFactory)
        {
            log = loggerFactory.CreateLogger<Brave89UrlRetreiver>();
            brave89Automation = new Brave89Automation(loggerFactory);
        }

        /// <summary>
        /// Returns null when the application is outside the supported range, when the automation
        /// read throws, or when the text does not parse as a URL.
        /// </summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (IsSupportedApplication(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
            {
                try
                {
                    return brave89Automation.GetDocumentFromProcess(application.WindowHandle);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// The lower bound is inclusive and the upper bound is exclusive. The upper table value is
        /// the lower bound used by Brave92UrlRetreiver, so the two ranges meet without overlapping.
        /// A null version fails both comparisons.
        /// </summary>
        private static bool IsSupportedApplication(string processName, int? productMajorVersion, string windowTitle)
        {
            return BraveHelpers.IsBraveProcess(processName) &&
                   productMajorVersion >= ConstantTable.bz(16) &&
                   productMajorVersion < ConstantTable.bz(17);
        }
    }

    /// <summary>
    /// Holds the route to the address field: three panes, a toolbar, a group and an edit control,
    /// matched in that order.
    /// </summary>
    public class Brave89Automation : IAutomationDocumentRetreiver
    {
        private readonly AutomationPath _path;
        private ILogger<Brave89Automation> _log;

        public Brave89Automation(ILoggerFactory loggerFactory)
        {
            _log = loggerFactory.CreateLogger<Brave89Automation>();
            _path = new AutomationPath(
                new[]
                {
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
        /// Reports whether the path resolves for the window, without reading or parsing any text.
        /// </summary>
        public bool TestRules(IntPtr windowHandle)
        {
            _log.LogDebug("TestRules triggered for Brave89 DocumentRetreiver");
            return _path.TestPath(windowHandle);
        }

        /// <summary>
        /// A null result from ParseDocumentUrl, for example when the field text is not a URL,
        /// yields no document.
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
                    DocumentType = ManicTime.Client.Tracker.EventTracking.Publishers.DocumentTracking.KnownDocumentTypes.Url
                };
            }
            return null;
        }
    }
}
