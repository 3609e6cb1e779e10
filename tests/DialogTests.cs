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
    }
}
