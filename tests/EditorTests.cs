/*
 * Drives the editor's main window end to end under xUnit. One static form is built for the whole
 * class, with local storage pointed at a temporary path before the window exists. Each test
 * instance then deletes that storage file, refreshes the content browser and opens a new scene.
 * Tests act as a user would: they click toolbar items and context-menu entries, answer modal
 * dialogs from an idle hook, and raise mouse events at world coordinates projected into the
 * window. They then check the scene, the browser tree and storage. Parallel runs are off because
 * every test shares the one form and the one storage file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using RenneTor.Editor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenneTor.Tests
{
    /// <summary>
    /// Runs the editor as its start builds it, with the local storage in a temporary file; each test
    /// starts with an empty storage and a new active scene.
    /// </summary>
    public class EditorTests
    {
        /// <summary>
        /// The static initializer runs Start once, before any test constructor, so the storage path
        /// is already set when the main window is created.
        /// </summary>
        static readonly EditorForm form = Start();
        readonly Component_Scene_DocumentWindow window;
        /// <summary>
        /// Looked up per test instance through EditorAPI; this only works because the static form
        /// above already exists.
        /// </summary>
        readonly ContentBrowser browser = EditorAPI.FindWindow<ResourcesWindow>().ContentBrowser1;

        static EditorForm Start()
        {
            // The random folder name gives each run a storage path that no earlier run used.
            LocalStorage.FilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "LocalStorage.xml");
            return EditorApp.CreateMainWindow();
        }

        public EditorTests()
        {
            // Removing the file gives every test empty storage; the browser refresh then drops
            // tree nodes left from the previous test's data, and the new scene becomes the window
            // every helper targets.
            File.Delete(LocalStorage.FilePath);
            browser.UpdateData();
            window = EditorAPI.OpenNewScene("Test");
        }

        /// <summary>
        /// Picks the index-th quick-access item whose tag is an EditorAction with this name and
        /// runs it through EditorAPI; the index matters because two actions are both named
        /// "Generate Graph". ElementAt throws when there are fewer matches than the index asks for.
        /// </summary>
        static void Click(string actionName, int index = 0)
        {
            var actions = form.QuickAccessToolbar.Items.Cast<ToolStripItem>().Select(i => i.Tag).OfType<EditorAction>();
            EditorAPI.EditorActionClick(actions.Where(a => a.Name == actionName).ElementAt(index));
        }

        /// <summary>
        /// Matches by displayed text and clicks the first hit, which is enough for the unique Undo
        /// and Redo items.
        /// </summary>
        static void ClickToolbar(string text)
        {
            form.QuickAccessToolbar.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Walks down the browser tree one text per level and returns null as soon as a level lacks
        /// the text, so tests can assert that a node is absent; an empty path also yields null.
        /// </summary>
        TreeNode Node(params string[] path)
        {
            var nodes = browser.TreeView.Nodes;
            TreeNode node = null;
            foreach (var text in path)
            {
                node = nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == text);
                if (node == null)
                    return null;
                nodes = node.Nodes;
            }
            return node;
        }

        void ClickMenu(TreeNode node, string text)
        {
            // Builds the context menu the browser would show for the node's item and clicks the
            // entry with that text, without putting the menu on screen.
            var menu = browser.CreateContextMenu((ContentBrowser.Item)node.Tag);
            menu.Items.Cast<ToolStripItem>().First(i => i.Text == text).PerformClick();
        }

        /// <summary>
        /// Answers the next modal dialog once it runs.
        /// </summary>
        static void Answer(Action<Form> answer)
        {
            // Declared before it is assigned so that the lambda can unsubscribe itself.
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                // Idle fires while the dialog's modal loop runs, so Answer must be called before
                // the action that opens the dialog; the last modal form in OpenForms is the newest
                // one.
                var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (dialog != null)
                {
                    // Unsubscribing before answering means each call handles exactly one dialog; a
                    // second Answer registers a fresh handler, as the delete test does for No and
                    // then Yes.
                    Application.Idle -= onIdle;
                    answer(dialog);
                }
            };
            Application.Idle += onIdle;
        }

        static void AnswerEntityDialog(string name)
        {
            Answer(dialog =>
            {
                // Single throws unless the dialog holds exactly one PropertyGrid; its selected
                // object carries the name the dialog will submit.
                var grid = dialog.Controls.OfType<PropertyGrid>().Single();
                ((AnalyticToolAssemblyRegistration.NewOrEditEntityProperties)grid.SelectedObject).Name = name;
                dialog.AcceptButton.PerformClick();
            });
        }

        /// <summary>
        /// Projects a world point on the z = 0 plane to window pixels, using a camera built from
        /// the editor's 2D camera position and the window's client size. Rounding to whole pixels
        /// is why the drop test allows 0.05 of error.
        /// </summary>
        Point Screen(double x, double y)
        {
            var camera = new ViewportCameraSettings(window.Scene.CameraEditor2D.Value.TransformV.Position, window.ClientSize);
            return Point.Round(camera.ProjectToScreenCoordinates(new Vector3(x, y, 0)));
        }

        void Mouse(string method, MouseButtons button, double x, double y)
        {
            var point = Screen(x, y);
            var args = new MouseEventArgs(button, 1, point.X, point.Y, 0);
            // The On* handlers are protected on Control, so reflection calls them directly with
            // one click and zero wheel delta; method must name one of them, such as "MouseDown".
            typeof(Control).GetMethod("On" + method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { args });
        }

        Component_Entity AddEntity(string name, double x, double y)
        {
            // Created straight on the scene rather than through an editor action, so the setup
            // itself is not an undo step.
            var entity = window.Scene.CreateComponent<Component_Entity>();
            entity.Name = name;
            entity.Transform = new Transform(new Vector3(x, y, 0));
            return entity;
        }

        /// <summary>
        /// Returns a fresh array on every read, in scene order, which lets tests pick entities by
        /// creation order.
        /// </summary>
        Component_Entity[] Entities => window.Scene.Components.OfType<Component_Entity>().ToArray();

        /// <summary>
        /// Asserting success stops the test at a failed add instead of handing back an unset id.
        /// </summary>
        static long AddStoredEntity(string type, string name)
        {
            Assert.True(LocalStorage.AddEntity(type, name, null, out var id, out _));
            return id;
        }

        [Fact]
        public void StartOpensMainWindowWithActionsAndScene()
        {
            var names = form.QuickAccessToolbar.Items.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
            // "Generate Graph" appears twice, once for each of the two actions that Click tells
            // apart by index.
            Assert.Equal(new[] { "Undo", "Redo", "Test", "Get Linked Entities", "Generate Graph", "Generate Graph" }, names);
            Assert.Equal("Scene", form.Documents.TabPages[0].Text);
            Assert.IsType<Component_Scene_DocumentWindow>(form.Documents.TabPages[0].Controls[0]);
            Assert.Empty(window.Scene.Components);
        }

        [Fact]
        public void TestActionFillsBrowserWithStorageAboveProjectsAboveTypes()
        {
            // The Test action fills storage with sample records and the browser shows them; the
            // asserts pin the order of the top-level groups.
            Click("Test");

            Assert.Equal(new[] { "Local Storage", "Projects", "Entities" }, browser.TreeView.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "Bitcoin Address", "Bitcoin Transaction" }, Node("Entities", "Bitcoin").Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.NotNull(Node("Local Storage", "Persons", "Alex Miller"));
            Assert.NotNull(Node("Local Storage", "Companies", "Sample Corp"));
            Assert.NotNull(Node("Local Storage", "Events", "Annual Meeting"));
            Assert.NotNull(Node("Projects", "Sample Project"));
        }

        [Fact]
        public void StorageFiltersByTypeAndRefusesUnknownIds()
        {
            var id = AddStoredEntity("Person", "Robin Hale");
            AddStoredEntity("Company", "Hale Ltd");

            Assert.True(LocalStorage.GetEntities("Person", out var persons));
            Assert.Equal(new[] { "Robin Hale" }, persons.Select(e => e.Name));
            // An empty type string applies no filter, so both stored records come back.
            Assert.True(LocalStorage.GetEntities("", out var all));
            Assert.Equal(2, all.Length);
            Assert.True(LocalStorage.EditEntity(id, "Person", "Robin Vale", null, out _));
            Assert.True(LocalStorage.GetEntityData(id, out var data));
            Assert.Equal("Robin Vale", data.Name);

            // With only two records stored, id 99 matches nothing, and every lookup, edit and
            // delete must report failure.
            Assert.False(LocalStorage.GetEntityData(99, out _));
            Assert.False(LocalStorage.GetLinkData(99, out _));
            // Even on failure, the link ids come back as an empty array and the error text is not
            // empty.
            Assert.False(LocalStorage.GetLinksByEntity(99, out var linkIds, out var error));
            Assert.Empty(linkIds);
            Assert.NotEmpty(error);
            Assert.False(LocalStorage.EditEntity(99, "Person", "X", null, out error));
            Assert.NotEmpty(error);
            Assert.False(LocalStorage.DeleteEntity(99, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void DeletingAnEntityDeletesItsLinks()
        {
            // Per the asserts that follow, the sample data gives one person two links, to a
            // company and to an event, and gives another person a single link to that company.
            LocalStorage.Test();
            LocalStorage.GetEntities("", out var entities);
            long Id(string name) => entities.Single(e => e.Name == name).Id;

            Assert.True(LocalStorage.GetLinksByEntity(Id("Alex Miller"), out var links, out _));
            Assert.Equal(2, links.Length);
            // Deleting the company must also remove every link that points at it: the first person
            // keeps only the event link, and the second person is left with none.
            Assert.True(LocalStorage.DeleteEntity(Id("Sample Corp"), out _));

            LocalStorage.GetLinksByEntity(Id("Alex Miller"), out links, out _);
            Assert.True(LocalStorage.GetLinkData(links.Single(), out var link));
            Assert.Equal(Id("Annual Meeting"), link.Target);
            LocalStorage.GetLinksByEntity(Id("Sam Carter"), out links, out _);
            Assert.Empty(links);
        }

        [Fact]
        public void AddPersonFromGroupMenuStoresItAndShowsIt()
        {
            // The answer is queued first because the menu handler blocks inside the dialog until
            // it closes.
            AnswerEntityDialog("Robin Hale");
            ClickMenu(Node("Local Storage", "Persons"), "Add Person");

            LocalStorage.GetEntities("Person", out var persons);
            Assert.Equal("Robin Hale", persons.Single().Name);
            Assert.NotNull(Node("Local Storage", "Persons", "Robin Hale"));
        }

        [Fact]
        public void EditIsPrefilledWithStoredNameAndRenames()
        {
            var id = AddStoredEntity("Person", "Robin Hale");
            browser.UpdateData();
            string shownName = null;
            Answer(dialog =>
            {
                var properties = (AnalyticToolAssemblyRegistration.NewOrEditEntityProperties)dialog.Controls.OfType<PropertyGrid>().Single().SelectedObject;
                shownName = properties.Name;
                properties.Name = "Robin Vale";
                dialog.AcceptButton.PerformClick();
            });
            // The name is captured inside the dialog and checked only after the click returns,
            // which proves the dialog opened prefilled with the stored name.
            ClickMenu(Node("Local Storage", "Persons", "Robin Hale"), "Edit");

            Assert.Equal("Robin Hale", shownName);
            LocalStorage.GetEntityData(id, out var data);
            Assert.Equal("Robin Vale", data.Name);
            Assert.NotNull(Node("Local Storage", "Persons", "Robin Vale"));
        }

        [Fact]
        public void DeleteAsksAndOnlyYesDeletes()
        {
            AddStoredEntity("Person", "Robin Hale");
            browser.UpdateData();

            // Setting DialogResult on a modal form closes it with that result; only Yes may remove
            // the record.
            Answer(dialog => dialog.DialogResult = DialogResult.No);
            ClickMenu(Node("Local Storage", "Persons", "Robin Hale"), "Delete");
            Assert.NotNull(Node("Local Storage", "Persons", "Robin Hale"));

            Answer(dialog => dialog.DialogResult = DialogResult.Yes);
            ClickMenu(Node("Local Storage", "Persons", "Robin Hale"), "Delete");
            Assert.Null(Node("Local Storage", "Persons", "Robin Hale"));
            LocalStorage.GetEntities("", out var entities);
            Assert.Empty(entities);
        }

        [Fact]
        public void DroppingATypeCreatesItUnderTheMouseAsOneUndoStep()
        {
            var item = (ContentBrowser.Item)Node("Entities", "Bitcoin", "Bitcoin Address").Tag;
            // Dropped at the screen point of world (2, -1); the asserts check that the new entity
            // lands there within rounding, becomes the settings selection, and forms a single undo
            // step.
            var entity = window.CreateObjectByDrop(item, Screen(2, -1));

            Assert.IsType<Entity_BitcoinAddress>(entity);
            Assert.Same(entity, Entities.Single());
            var position = ((Entity_BitcoinAddress)entity).TransformV.Position;
            Assert.True((position - new Vector3(2, -1, 0)).Length() < 0.05);
            Assert.Same(entity, form.SettingsWindow.SelectedObject);

            ClickToolbar("Undo");
            Assert.Empty(Entities);
            ClickToolbar("Redo");
            Assert.Same(entity, Entities.Single());
        }

        [Fact]
        public void DroppingAStoredEntityNamesItFromStorage()
        {
            var id = AddStoredEntity("Person", "Robin Hale");
            browser.UpdateData();

            // The drop point is irrelevant here; the entity takes its name from storage and an
            // identifier of "LocalStorage:" followed by the stored id.
            var entity = (Component_Entity)window.CreateObjectByDrop((ContentBrowser.Item)Node("Local Storage", "Persons", "Robin Hale").Tag, Point.Empty);

            Assert.Equal("Robin Hale", entity.Name);
            Assert.Equal("LocalStorage:" + id, entity.Identifier);
            Assert.True(entity.Enabled);
        }

        [Fact]
        public void DraggingFromEntityToEntityLinksThemAsOneUndoStep()
        {
            var source = AddEntity("A", 0, 0);
            var destination = AddEntity("B", 3, 0);

            // The first press and release ends over empty space at (5, 5), and the second ends at
            // (0.1, 0), still on the source; neither creates a link, and the second one selects
            // the source.
            Mouse("MouseDown", MouseButtons.Left, 0, 0);
            Mouse("MouseUp", MouseButtons.Left, 5, 5);
            Mouse("MouseDown", MouseButtons.Left, 0, 0);
            Mouse("MouseUp", MouseButtons.Left, 0.1, 0);
            Assert.Empty(source.Components);

            Mouse("MouseDown", MouseButtons.Left, 0, 0);
            // Releasing at (3.1, 0) lands on the destination at (3, 0), which adds a link
            // component to the source.
            Mouse("MouseUp", MouseButtons.Left, 3.1, 0);
            var link = Assert.IsType<Component_Link>(source.Components.Single());
            Assert.Same(destination, link.Destination.Value);
            // The release over the source selected it; the linking release leaves the selection.
            Assert.Equal(new object[] { source }, window.SelectedObjects);

            ClickToolbar("Undo");
            Assert.Empty(source.Components);
            ClickToolbar("Redo");
            Assert.Same(link, source.Components.Single());
        }

        [Fact]
        public void ClickSelectsTheEntityUnderTheMouse()
        {
            var entity = AddEntity("A", 1, 1);

            // A point 0.2 off the entity's centre still hits it; releasing at (4, 4) hits nothing
            // and clears the selection.
            Mouse("MouseDown", MouseButtons.Left, 1.2, 1);
            Mouse("MouseUp", MouseButtons.Left, 1.2, 1);
            Assert.Equal(new object[] { entity }, window.SelectedObjects);

            Mouse("MouseDown", MouseButtons.Left, 4, 4);
            Mouse("MouseUp", MouseButtons.Left, 4, 4);
            Assert.Empty(window.SelectedObjects);
        }

        [Fact]
        public void LinkDragDrawsAPreviewArrowToTheMouse()
        {
            AddEntity("A", -2, 0);
            Mouse("MouseDown", MouseButtons.Left, -2, 0);
            // Moving with the button held draws a preview from (-2, 0) toward (2, 0), so the world
            // origin lies on the arrow's midpoint.
            Mouse("MouseMove", MouseButtons.Left, 2, 0);

            using (var bitmap = new Bitmap(window.Width, window.Height))
            {
                window.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                var middle = Screen(0, 0);
                var color = bitmap.GetPixel(middle.X, middle.Y);
                // Expects a bluish pixel, with blue above 150 and red below 100; the failure
                // message shows the colour actually drawn.
                Assert.True(color.B > 150 && color.R < 100, color.ToString());
            }
            // Releasing over empty space ends the drag.
            Mouse("MouseUp", MouseButtons.Left, 2, 0);
        }

        [Fact]
        public void GenerateGraphPlacesStoredEntitiesOnACircleWithTheirLinks()
        {
            LocalStorage.Test();
            // Index 0 is the first "Generate Graph" action; it lays the five stored records on a
            // circle of radius 5 about the origin, compared to six decimal places, and carries
            // over their three links.
            Click("Generate Graph", 0);

            Assert.Equal(5, Entities.Length);
            Assert.All(Entities, e => Assert.Equal(5, e.TransformV.Position.Length(), 6));
            Assert.Equal(3, Entities.Sum(e => e.Components.OfType<Component_Link>().Count()));
            Assert.Equal("Sample Corp", Entities.Single(e => e.Name == "Sam Carter").Components.OfType<Component_Link>().Single().Destination.Value.Name);

            ClickToolbar("Undo");
            Assert.Empty(Entities);
        }

        [Fact]
        public void GraphEditorGenerateGraphPlacesFiveRecordsAroundTheCamera()
        {
            // Index 1 needs no stored data and places five records at distance 2 from the origin.
            Click("Generate Graph", 1);

            Assert.Equal(5, Entities.Length);
            Assert.All(Entities, e => Assert.Equal(2, e.TransformV.Position.Length(), 6));
            var company = Entities.Single(e => e.Name == "Sample Corp");
            Assert.Equal(new[] { "Sam Carter", "Jordan Lee" }, company.Components.OfType<Component_Link>().Select(l => l.Destination.Value.Name));

            ClickToolbar("Undo");
            Assert.Empty(Entities);
        }

        [Fact]
        public void GetLinkedEntitiesAddsStoredNeighboursInARowBelow()
        {
            LocalStorage.Test();
            Click("Generate Graph", 0);
            var alex = Entities.Single(e => e.Name == "Alex Miller");
            var sam = Entities.Single(e => e.Name == "Sam Carter");
            // A selection that includes the camera disables the action; selecting only entities
            // enables it.
            window.SelectObjects(new object[] { alex, window.Scene.CameraEditor2D.Value });
            Assert.False(form.QuickAccessToolbar.Items.Cast<ToolStripItem>().First(i => i.Text == "Get Linked Entities").Enabled);

            window.SelectObjects(new object[] { alex, sam });
            Click("Get Linked Entities");

            // The five generated entities come first and the additions follow. The company appears
            // twice because it is added once for each selected person, with no deduplication
            // across the selection.
            var added = Entities.Skip(5).ToArray();
            Assert.Equal(new[] { "Sample Corp", "Annual Meeting", "Sample Corp" }, added.Select(e => e.Name));
            // The added row starts 3 units below the first selected entity, and each next entry
            // sits 3 units to the right.
            Assert.Equal(alex.TransformV.Position.Y - 3, added[0].TransformV.Position.Y, 6);
            Assert.Equal(3, added[1].TransformV.Position.X - added[0].TransformV.Position.X, 6);
            // The first two links are from generation; links to the newly added neighbours are
            // appended after them.
            Assert.Equal(added.Take(2), alex.Components.OfType<Component_Link>().Skip(2).Select(l => l.Destination.Value));

            // A single undo removes every added entity and link.
            ClickToolbar("Undo");
            Assert.Equal(5, Entities.Length);
            Assert.Equal(2, alex.Components.Count);
        }

        [Fact]
        public void GetLinkedEntitiesSkipsLinksToMissingRecords()
        {
            LocalStorage.Test();
            // The storage file is edited directly to drop the company's record while the links to
            // it stay in place.
            var xml = XDocument.Load(LocalStorage.FilePath);
            xml.Root.Elements("Entities").Single(e => (string)e.Element("Name") == "Sample Corp").Remove();
            xml.Save(LocalStorage.FilePath);
            var alex = AddEntity("Alex Miller", 0, 0);
            // The identifier ties this scene entity to stored record 1; the asserted neighbours
            // show this is the person's record.
            alex.Identifier = "LocalStorage:1";
            window.SelectObjects(new object[] { alex });

            Click("Get Linked Entities");
            // Only the event neighbour is added; the link to the missing record is skipped.
            Assert.Equal(new[] { "Alex Miller", "Annual Meeting" }, Entities.Select(e => e.Name));

            ClickToolbar("Undo");
            Assert.Single(Entities);
        }

        [Fact]
        public void ProjectMenuOpensNewAndGeneratedScenesNamedAfterTheProject()
        {
            Click("Test");
            var project = Node("Projects", "Sample Project");

            // New Scene opens an empty tab named after the project, and Generate Scene opens
            // another tab holding five components.
            ClickMenu(project, "New Scene");
            Assert.Equal("Sample Project", form.Documents.SelectedTab.Text);
            Assert.Empty(form.ActiveDocumentWindow.Scene.Components);

            ClickMenu(project, "Generate Scene");
            Assert.Equal("Sample Project", form.Documents.SelectedTab.Text);
            Assert.Equal(5, form.ActiveDocumentWindow.Scene.Components.Count);
        }
    }
}
