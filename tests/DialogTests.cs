using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GhostSentinel.Tests
{
    /// <summary>
    /// Opening the X display inside the test host while other tests start processes sometimes fails
    /// under Mono, so forms built here run alone, after the parallel tests.
    /// </summary>
    [CollectionDefinition("Dialogs", DisableParallelization = true)]
    public class DialogCollection { }

    [Collection("Dialogs")]
    public class DialogTests
    {
        [Fact]
        public void AnimationsDialogShowsTheSavedHydroProfile()
        {
            string root = Stand.Client();
            SkillVisualOptions.Save(root, "sysavia-hydro");
            using (var form = new AnimationOptionsForm(root))
                Assert.True(form.Controls.OfType<CheckBox>().Single(box => box.Text.Contains("Hydro")).Checked);
        }

        /// <summary>
        /// The arrow key steps the focused size in the settings dialog and leaves the focus there.
        /// The key goes as the message loop hands it on: pre-processing, where the form may take it
        /// to move the focus, then the control itself.
        /// </summary>
        [Fact]
        public void ArrowKeyStepsTheFocusedStepper()
        {
            using (var form = new FeatureSettingsForm(Stand.Client()))
            {
                form.Show();
                GhostStepper stepper = form.Controls.OfType<GhostStepper>().ElementAt(1);
                int before = stepper.Value;
                stepper.Focus();
                Message key = Message.Create(stepper.Handle, 0x0100, (System.IntPtr)Keys.Up, System.IntPtr.Zero);
                if (!stepper.PreProcessMessage(ref key)) stepper.WindowTarget.OnMessage(ref key);
                Assert.Equal(before + stepper.Increment, stepper.Value);
                Assert.True(stepper.Focused);
            }
        }
    }
}
