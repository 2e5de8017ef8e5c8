/*
 * Decides whether a Brave window counts as active or non-active for status tracking, and returns
 * no status for other processes or for Brave versions below a table threshold.
 * GetApplicationStatus checks the process first. It then reads the UI Automation name of the
 * window's root element and compares it with the window title, which is read separately. The text
 * that follows the title decides the result. A nested automation path check chooses between an
 * ending test for ' Private' and a test for a parenthesised number suffix. Any exception during
 * the lookup is logged and treated as not private.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Plugins.Common;

namespace Plugins.Brave
{
    [ApplicationStatusProvider(ApplicationStatusCacheOption = ApplicationStatusCacheOption.None)]
    public class Brave70ApplicationStatusProvider : IApplicationStatusProvider
    {
        private readonly ILogger logger;
        private readonly Brave70RussianClientAutomation russianClient;

        public Brave70ApplicationStatusProvider(ILoggerFactory loggerFactory)
        {
            logger = loggerFactory.CreateLogger<Brave70ApplicationStatusProvider>();
            russianClient = new Brave70RussianClientAutomation(loggerFactory);
        }

        /// <summary>
        /// Returns false when the window has no automation element or its element has an empty
        /// name, so such windows are reported as Active.
        /// </summary>
        private bool IsPrivateMode(IntPtr windowHandle)
        {
            try
            {
                var mainNode = UIAComWrapper.AutomationElement.FromHandle(windowHandle);

                if (mainNode == null || string.IsNullOrEmpty(mainNode.Current.Name))
                {
                    return false;
                }

                return IsPrivateModeEn(windowHandle, mainNode.Current.Name);
            }
            catch (Exception ex)
            {
                // Exceptions from the automation calls are logged and swallowed here, and control
                // falls through to the false result below.
                logger.LogError(ex, "Error while tracking brave private mode");
            }

            return false;
        }

        /// <summary>
        /// Returns null for anything that is not a Brave process at or above the version threshold.
        /// Private windows map to NonActive and all other windows map to Active.
        /// </summary>
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            if (!IsBraveProcess(process.ProcessName, process.ProductMajorPart))
            {
                return null;
            }

            return IsPrivateMode(windowHandle)
                   ? ApplicationStatus.NonActive
                   : ApplicationStatus.Active;
        }

        /// <summary>
        /// Returns false when no window title can be read, because the suffix logic below needs the
        /// title as a prefix.
        /// </summary>
        private bool IsPrivateModeEn(IntPtr windowHandle, string mainNodeName)
        {
            var windowTitle = BraveHelpers.ReadWindowTitle(windowHandle);

            if (windowTitle == null)
            {
                return false;
            }

            // When the automation name does not start with the title, the only test left is a
            // case-insensitive ' Private' ending.
            if (!mainNodeName.StartsWith(windowTitle, StringComparison.OrdinalIgnoreCase))
            {
                return mainNodeName.EndsWith(" Private", StringComparison.OrdinalIgnoreCase);
            }

            // Trim removes the separator between the title and the appended text. For example, the
            // name 'News (2)' with the title 'News' gives '(2)'.
            var nameSuffix = mainNodeName.Substring(windowTitle.Length).Trim();

            // The automation walk runs only for windows whose name starts with their title,
            // because this check comes after the prefix test.
            if (IsRussianClient(windowHandle))
            {
                return nameSuffix.EndsWith(" Private", StringComparison.OrdinalIgnoreCase);
            }

            // Matches only a parenthesised run that starts with a digit and continues with digits,
            // commas, spaces or hyphens, such as '(1)' or '(2, 3)'. Any other suffix gives false.
            if (Regex.IsMatch(nameSuffix, @"^\([0-9][0-9, -]*\)$"))
            {
                // The pattern forces the suffix to begin with '(', so firstChar is that
                // parenthesis, and the result is true unless it equals one of the two table
                // characters.
                var firstChar = nameSuffix[0];
                return !firstChar.IsAnyOf((char)ConstantTable.bz(14), (char)ConstantTable.bz(15));
            }

            return false;
        }

        /// <summary>
        /// Both conditions must hold. A null major version fails, because a lifted &gt;= comparison
        /// with null yields false.
        /// </summary>
        private static bool IsBraveProcess(string processName, int? productMajorPart)
        {
            return BraveHelpers.IsBraveProcess(processName) &&
                   productMajorPart >= ConstantTable.bz(8);
        }

        /// <summary>
        /// The helper keeps no result between calls, so every call walks the automation path again.
        /// </summary>
        private bool IsRussianClient(IntPtr handle)
        {
            return russianClient.TestRules(handle);
        }

        /// <summary>
        /// Describes a fixed descent from the window root through three panes to a button whose
        /// name equals a table string, and reports whether that descent resolves.
        /// </summary>
        public class Brave70RussianClientAutomation
        {
            private readonly AutomationPath path;
            private readonly ILogger<Brave70RussianClientAutomation> logger;

            public Brave70RussianClientAutomation(ILoggerFactory loggerFactory)
            {
                this.logger = loggerFactory.CreateLogger<Brave70RussianClientAutomation>();
                // The last rule adds a name predicate on top of the control-type match, so a
                // button with a different name does not satisfy the path.
                this.path = new AutomationPath(
                    new[]
                    {
                        new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                        new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                        new AutomationNodeRule(UIAComWrapper.ControlType.Pane),
                        new AutomationNodeRule(
                            UIAComWrapper.ControlType.Button,
                            node => node.Current.Name == StringDecoder.Decode(29524))
                    },
                    this.logger,
                    true);
            }

            public bool TestRules(IntPtr windowHandle)
            {
                this.logger.LogDebug("TestRules triggered for Brave70 ApplicationStatusProvider");
                return this.path.TestPath(windowHandle);
            }
        }
    }
}
