/*
 * Checks open-process handler rules that need no UI. These are the ordering of close methods, the
 * countdown events of the timeout timer, value equality of deployment types, no exceptions from
 * SCCM client calls, and case-insensitive parsing of install actions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenProcessHandler;
using OpenProcessHandler.Models;
using Xunit;

namespace Velvenor.NetEcm.Launcher.Tests
{
    /// <summary>
    /// The rules of the open-process handler (part 004) that run without WPF.
    /// </summary>
    public class OpenProcessHandlerRulesTests
    {
        [Fact]
        public void CloseMethodTypes_DefaultFirst_NoRepeats()
        {
            // The default is CloseMainWindow, Kill appears twice and CloseMainWindow once more, so
            // the distinct list is default first and then Kill.
            var config = new CloseProcessHandlerConfig(CloseMethodType.CloseMainWindow, new[]
            {
                new CloseProcessConfig("a", CloseMethodType.Kill),
                new CloseProcessConfig("b", CloseMethodType.CloseMainWindow),
                new CloseProcessConfig("c", CloseMethodType.Kill)
            });

            Assert.Equal(new[] { CloseMethodType.CloseMainWindow, CloseMethodType.Kill }, config.CloseMethodTypes.ToArray());
        }

        [Fact]
        public void TimeoutHandler_CountsDownToTimeoutElapsed()
        {
            var seconds = new List<int>();
            int timeouts = 0;
            using (var elapsed = new ManualResetEvent(false))
            {
                // Starting from 2, the handler should raise SecondElapsed with 2, 1 and 0, then
                // raise TimeoutElapsed.
                var handler = new TimeoutHandler(2);
                handler.SecondElapsed += (sender, remaining) => seconds.Add(remaining);
                handler.TimeoutElapsed += sender =>
                {
                    timeouts++;
                    elapsed.Set();
                };

                handler.Start();

                Assert.True(elapsed.WaitOne(10000));
            }
            // Waiting past the timeout lets any extra tick or second timeout show up before the
            // counts are checked.
            Thread.Sleep(1500);
            Assert.Equal(new[] { 2, 1, 0 }, seconds);
            Assert.Equal(1, timeouts);
        }

        [Fact]
        public void CcmDeploymentType_SameFieldsAndGroupIDsInOtherSets_EqualAndHashAlike()
        {
            var first = new CcmDeploymentType { ID = "DT_1", Name = "Setup", InstallAction = CcmInstallAction.Install, ApplicationGroupIDs = new HashSet<int> { 1, 2 } };
            // The same group IDs are added in a different order, so equality and the hash code
            // must depend on set contents.
            var second = new CcmDeploymentType { ID = "DT_1", Name = "Setup", InstallAction = CcmInstallAction.Install, ApplicationGroupIDs = new HashSet<int> { 2, 1 } };

            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
        }

        [Fact]
        public void SccmClientHandler_WithoutManagementClient_LogsInsteadOfThrowing()
        {
            var handler = new SccmClientHandler();

            // Record.Exception returns null only when nothing escaped the call.
            Assert.Null(Record.Exception(() => handler.ForceApplicationDeploymentEvaluation()));
            Assert.Null(Record.Exception(() => handler.ForceUnInstallApplication(
                new CcmApplicationInfo { ID = "App_1", Name = "Tool", Revision = "1", InstallAction = CcmInstallAction.Install })));
        }

        [Theory]
        [InlineData("install", "Install")]
        [InlineData("UNINSTALL", "Uninstall")]
        [InlineData("Repair", "Unknown")]
        public void ParseInstallAction_IgnoresCase_OtherWordsUnknown(string text, string expected)
        {
            // Matching ignores case, and any other word, such as Repair, maps to Unknown.
            Assert.Equal(expected, CcmApplicationInfo.ParseInstallAction(text).ToString());
        }
    }
}
