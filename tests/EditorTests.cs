using System.IO;
using System.Linq;
using System.Windows.Forms;
using RenneTor.Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTor.Tests
{
    public class EditorTests
    {
        static readonly EditorForm form = Start();

        static EditorForm Start()
        {
            LocalStorage.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "LocalStorage.xml");
            return EditorApp.CreateMainWindow();
        }

        [Fact]
        public void StartOpensMainWindowWithActionsAndScene()
        {
            var names = form.QuickAccessToolbar.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            Assert.Equal(new[] { "Undo", "Redo", "Test", "Get Linked Entities", "Generate Graph", "Generate Graph" }, names);
            Assert.Empty(form.ActiveDocumentWindow.Scene.Components);
            Assert.NotNull(EditorAPI.FindWindow<ResourcesWindow>());
        }
    }
}
