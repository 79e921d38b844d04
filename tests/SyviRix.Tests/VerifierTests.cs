using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SyviRix.Tests {
    /// <summary>
    /// The self-test's own verifiers, run as written behind the Windows check.
    /// </summary>
    public class VerifierTests {
        /// <summary>
        /// Each call creates a new temp folder, so one verifier never sees another's files.
        /// </summary>
        static string Folder() { var path = Path.Combine(Path.GetTempPath(), "syvirix-" + System.Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
        /// <summary>
        /// These counts fix how many checks each verifier records. Adding or removing a check must
        /// change 8, 9 or 13 here.
        /// </summary>
        [Fact] public void AppUpdatesVerificationPasses() { var checks = new List<string>(); Gui.Run(() => AppUpdatesVerification.Verify(Folder(), checks)); Assert.Equal(8, checks.Count); }
        [Fact] public void ResetFlowVerificationPasses() { var checks = new List<string>(); Gui.Run(() => ResetFlowVerification.Verify(Folder(), checks)); Assert.Equal(9, checks.Count); }
        [Fact] public void TrialFlowVerificationPasses() { var checks = new List<string>(); Gui.Run(() => TrialFlowVerification.Verify(Folder(), checks)); Assert.Equal(13, checks.Count); }
    }
}
