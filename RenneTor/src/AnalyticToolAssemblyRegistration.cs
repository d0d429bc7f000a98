/*
 * Hooks an analytic toolset into the editor, and only when the application runs as the editor. It
 * registers three editor actions and adds Projects and Local Storage trees to the resources
 * window's content browser, with context menus that add, edit and delete stored entities. Entity
 * items dropped into a scene become entity components, and dragging from one entity to another in
 * the viewport creates a link between them. Scene entities carry an Identifier of the form
 * "LocalStorage:<id>", which ParseIdentifier reads back to find their stored data. The mouse down,
 * per-frame update and mouse up handlers share state through the scene window's Tag, which holds
 * ("LinkCreation", source entity) while a link drag is in progress. Scene changes are committed to
 * the document's undo system, and the document is then marked modified.
 */
using ComponentFactory.Krypton.Toolkit;
using RenneTor.Editor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace RenneTor
{
    /// <summary>
    /// All wiring happens in OnRegister; the nested item classes and dialogs are used by the
    /// content browser handlers below.
    /// </summary>
    public class AnalyticToolAssemblyRegistration : AssemblyUtility.AssemblyRegistration
    {
        /// <summary>
        /// Set on the first qualifying content browser update, so the context-menu handler is
        /// subscribed once, on that first sender only; browsers raising the update event later do
        /// not get it.
        /// </summary>
        bool resourcesWindowsEventsInitialized;

        /// <summary>
        /// Tree node for one stored project; its text names the scene that its context menu opens.
        /// </summary>
        public class ContentBrowserItem_Project : ContentBrowserItem_Virtual
        {
            public ContentBrowserItem_Project(ContentBrowser owner, ContentBrowser.Item parent, string text)
                : base(owner, parent, text)
            {
            }
        }

        /// <summary>
        /// Folder node for stored entities of one type; typeName is the type used to query storage
        /// and to label its "Add" menu item.
        /// </summary>
        public class ContentBrowserItem_EntityTypeGroup : ContentBrowserItem_Virtual
        {
            public string typeName;


            public ContentBrowserItem_EntityTypeGroup(ContentBrowser owner, ContentBrowser.Item parent, string text, string typeName)
                : base(owner, parent, text)
            {
                this.typeName = typeName;
            }
        }

        /// <summary>
        /// Leaf node for one stored entity, and the only item kind here that allows drag and drop,
        /// which is how it gets dropped into a scene.
        /// </summary>
        public class ContentBrowserItem_Entity : ContentBrowserItem_Virtual
        {
            /// <summary>
            /// Local storage id, used by the Edit and Delete menu items and packed into the
            /// creation data when the item is dropped.
            /// </summary>
            public long id;
            /// <summary>
            /// Stored type name, mapped to an Entity_ class by GetEntityTypeByTypeName when the
            /// item is dropped.
            /// </summary>
            public string typeName;


            public ContentBrowserItem_Entity(
                ContentBrowser owner,
                ContentBrowser.Item parent,
                string text,
                long id,
                string typeName)
                : base(owner, parent, text)
            {
                this.id = id;
                this.typeName = typeName;
            }

            public override bool CanDoDragDrop()
            {
                return true;
            }
        }

        /// <summary>
        /// Object edited in the parameters form by the New and Edit dialogs; Name is editable,
        /// while Type has only a getter, so the form cannot change an entity's type.
        /// </summary>
        public class NewOrEditEntityProperties
        {
            string type;

            [Category("Parameters")]
            public string Name { get; set; } = "";

            public NewOrEditEntityProperties(string type)
            {
                this.type = type;
            }

            [Category("Parameters")]
            public string Type
            {
                get { return type; }
            }
        }

        /// <summary>
        /// Outside the editor nothing is registered or subscribed.
        /// </summary>
        public override void OnRegister()
        {
            if (EngineApp.ApplicationType == EngineApp.ApplicationTypeEnum.Editor)
            {
                RegisterEditorActions();
                AddToRibbonDefaultConfiguration();

                // Both global action handlers are empty, so each action's own GetState and Click
                // delegates decide its state and behaviour.
                EditorAPI.EditorActionGetStateEvent += EditorAPI_GetEditorActionStateEvent;
                EditorAPI.EditorActionClickEvent += EditorAPI_EditorActionClickEvent;
                ContentBrowser.UpdateDataEvent += ContentBrowser_UpdateDataEvent;
                // This handler and the next one carry entity items from the browser into the
                // scene: the first packs the creation data, the second consumes it.
                EditorAPI.GetObjectToCreateByContentBrowserItemEvent += EditorAPI_GetObjectToCreateByContentBrowserItemEvent;
                Component_Scene_DocumentWindow.CreateObjectByCreationDataEvent += Component_Scene_DocumentWindow_CreateObjectByCreationDataEvent;
                // These three handlers together implement drag-to-link between entities through
                // the window's Tag.
                Component_Scene_DocumentWindow.Viewport_MouseDown_AfterTransformTool += Component_Scene_DocumentWindow_Viewport_MouseDown_AfterTransformTool;
                Component_Scene_DocumentWindow.Viewport_MouseUp_AfterTransformTool += Component_Scene_DocumentWindow_Viewport_MouseUp_AfterTransformTool;
                Component_Scene_DocumentWindow.Viewport_UpdateBeforeOutputEvent += Component_Scene_DocumentWindow_Viewport_UpdateBeforeOutputEvent;
            }
        }

        /// <summary>
        /// Splits at the colon, so "LocalStorage:42" gives prefix "LocalStorage" and id "42". Text
        /// without a colon, or with two or more colons ("a:b:c" splits into 3 parts), returns false
        /// with both outputs empty.
        /// </summary>
        static bool ParseIdentifier(string text, out string prefix, out string id)
        {
            if (text.Contains(":"))
            {
                var parts = text.Split(':');
                if (parts.Length == 2)
                {
                    prefix = parts[0];
                    id = parts[1];
                    return true;
                }
            }
            prefix = "";
            id = "";
            return false;
        }

        /// <summary>
        /// Maps a stored type name to the class RenneTor.Entity_&lt;name&gt;, for example "Person"
        /// to RenneTor.Entity_Person, and falls back to plain Component_Entity when no such type is
        /// registered.
        /// </summary>
        static Metadata.TypeInfo GetEntityTypeByTypeName(string typeName)
        {
            var result = MetadataManager.GetType("RenneTor.Entity_" + typeName);
            if (result == null)
                result = MetadataManager.GetTypeOfNetType(typeof(Component_Entity));
            return result;
        }

        /// <summary>
        /// Each of the three actions is built in its own block so local names can be reused; each
        /// block sets images and text, adds a GetState and a Click delegate, and then registers the
        /// action.
        /// </summary>
        static void RegisterEditorActions()
        {
            {
                var name = "Test";

                var action = new EditorAction();
                action.Name = name;
                action.ImageSmall = Properties.Resources.Default_16;
                action.ImageBig = Properties.Resources.Default_32;
                action.QatSupport = true;
                action.RibbonText = (name, "");
                action.ContextMenuText = name;

                // The Test action is always enabled.
                action.GetState += delegate (EditorAction.GetStateContext context)
                {
                    context.Enabled = true;
                };

                action.Click += delegate (EditorAction.ClickContext context)
                {
                    // After the storage call, the resources window browser is rebuilt so the tree
                    // reflects the storage contents.
                    LocalStorage.Test();

                    var resourcesWindow = EditorAPI.FindWindow<ResourcesWindow>();
                    if (resourcesWindow != null)
                        resourcesWindow.ContentBrowser1.UpdateData();
                };

                EditorActions.Register(action);

            }
            {
                // Generates links in scene based on data from local storage
                var name = Translate("Get Linked Entities");

                var action = new EditorAction();
                action.Name = name;
                action.ImageSmall = Properties.Resources.Default_16;
                action.ImageBig = Properties.Resources.Default_32;
                action.QatSupport = true;
                action.ContextMenuSupport = EditorContextMenuWinForms.MenuTypeEnum.Document;

                // Enabled only when a document window is focused and every focused object is an
                // entity; an empty selection keeps it disabled.
                action.GetState += delegate (EditorAction.GetStateContext context)
                {
                    if (context.ObjectsInFocus.DocumentWindow != null)
                    {
                        var objs = context.ObjectsInFocus.Objects;
                        if (objs.Length > 0 && Array.TrueForAll(objs, (obj) => obj is Component_Entity))
                            context.Enabled = true;
                    }
                };

                action.Click += delegate (EditorAction.ClickContext context)
                {
                    if (context.ObjectsInFocus.DocumentWindow != null)
                    {
                        var objs = context.ObjectsInFocus.Objects;
                        // The same check as GetState is needed here because the foreach below
                        // casts each object to Component_Entity, which would throw
                        // InvalidCastException for any other kind.
                        if (objs.Length > 0 && Array.TrueForAll(objs, (obj) => obj is Component_Entity))
                        {
                            // Collects every entity and link created for all selected entities, so
                            // they are committed as a single undo action.
                            var newComponents = new List<Component>();

                            foreach (Component_Entity selectedEntity in objs)
                            {
                                // Linked entities are created in the same scene as the entity they
                                // were found from.
                                var scene = selectedEntity.ParentScene;

                                // Entities not marked with a local storage identifier, or whose id
                                // part is not a number, are skipped.
                                if (!ParseIdentifier(selectedEntity.Identifier, out var prefix, out var lsIDstr) || prefix != "LocalStorage" || !long.TryParse(lsIDstr, out var lsID))
                                {
                                    continue;
                                }

                                // Entities with no readable links are skipped; the second output
                                // is ignored.
                                if (!LocalStorage.GetLinksByEntity(lsID, out var linkIDs, out _))
                                {
                                    continue;
                                }

                                // Get all linked entities
                                var linkedEntityIDs = new ESet<long>();
                                foreach (var linkID in linkIDs)
                                {
                                    // Links whose data cannot be read are skipped.
                                    if (!LocalStorage.GetLinkData(linkID, out var linkData))
                                    {
                                        continue;
                                    }

                                    // The selected entity may be either end of a link, so the
                                    // other end is taken; the set drops duplicates when several
                                    // links reach the same entity.
                                    if (linkData.Source == lsID)
                                        linkedEntityIDs.AddWithCheckAlreadyContained(linkData.Target);
                                    else
                                        linkedEntityIDs.AddWithCheckAlreadyContained(linkData.Source);
                                }

                                // Create objects to display linked entities
                                var newEntityPosition = selectedEntity.TransformV.Position
                                    + new Vector3(((linkedEntityIDs.Count / 2.0) * -3.0) + 1.5, -3.0, 0.0);
                                // The new entities form a row 3 units below the selected one (Y
                                // -3), spaced 3 apart and starting left of it. With 4 linked ids,
                                // X starts at -(4/2)*3+1.5 = -4.5, giving offsets -4.5, -1.5, 1.5
                                // and 4.5, centred on the entity. Ids whose data cannot be read
                                // create nothing and do not advance the row.
                                foreach (var linkedEntityID in linkedEntityIDs)
                                {
                                    if (!LocalStorage.GetEntityData(linkedEntityID, out var entityData))
                                    {
                                        continue;
                                    }

                                    //create
                                    var type = GetEntityTypeByTypeName(entityData.Type);
                                    // The type comes from the stored type name, with a fallback to
                                    // Component_Entity, and the result is cast to
                                    // Component_Entity.
                                    var entity = (Component_Entity)scene.CreateComponent(type);
                                    newComponents.Add(entity);
                                    {
                                        //mark local storage entity id
                                        entity.Identifier = "LocalStorage:" + entityData.Id.ToString();

                                        entity.Name = entityData.Name;
                                        entity.Transform = new Transform(newEntityPosition);
                                        entity.Enabled = true;

                                        //link
                                        var link = selectedEntity.CreateComponent<Component_Link>();
                                        newComponents.Add(link);
                                        // The link is created as a child of the selected entity
                                        // and its Destination references the new entity, giving a
                                        // link from the selected entity to the linked one.
                                        link.Destination = ReferenceUtility.MakeThisReference(link, entity);
                                        link.Enabled = true;

                                        // Moves the row position right by 3 for the next created
                                        // entity.
                                        newEntityPosition.X += 3.0;
                                    }
                                }

                            }

                            // Only when something was created is an undo action committed and the
                            // document marked modified.
                            if (newComponents.Count > 0)
                            {
                                var document = context.ObjectsInFocus.DocumentWindow.Document;

                                var u = new UndoActionComponentCreateDelete(document, newComponents, true);
                                document.UndoSystem.CommitAction(u);

                                document.Modified = true;
                            }
                        }
                    }
                };

                EditorActions.Register(action);
            }
            {
                // Generates scene based on data from the local storage
                var name = Translate("Generate Graph");

                var action = new EditorAction();
                action.Name = name;
                action.ImageSmall = Properties.Resources.Default_16;
                action.ImageBig = Properties.Resources.Default_32;
                action.QatSupport = true;
                action.ContextMenuSupport = EditorContextMenuWinForms.MenuTypeEnum.Document;

                // Enabled only when the focused document window is a scene window.
                action.GetState += delegate (EditorAction.GetStateContext context)
                {
                    var docWindow = context.ObjectsInFocus.DocumentWindow as Component_Scene_DocumentWindow;
                    if (docWindow != null)
                        context.Enabled = true;
                };

                action.Click += delegate (EditorAction.ClickContext context)
                {
                    var docWindow = context.ObjectsInFocus.DocumentWindow as Component_Scene_DocumentWindow;
                    if (docWindow != null)
                        GenerateGraph(docWindow);
                };

                EditorActions.Register(action);
            }
        }

        /// <summary>
        /// Fills the scene of the window with every stored entity and the stored links between them.
        /// </summary>
        static void GenerateGraph(Component_Scene_DocumentWindow docWindow)
        {
            // Entities and links go into the scene of the given window.
            var scene = docWindow.Scene;

            //create components for all entities
            if (!LocalStorage.GetEntities("", out var ents))
            {
                // If the entity list cannot be read, nothing is created and no undo action is
                // committed.
                return;
            }
            // Only entities are added to this list; the links created below are children of those
            // entities.
            var newObjects = new List<Component>();
            {
                // Maps each storage id to its created component so both ends of a link can be
                // found; if an id repeats, the last component created for it is kept.
                var entitiesToObjects = new Dictionary<long, Component_Entity>();

                for (int eI = 0; eI < ents.Length; eI++)
                {
                    var ent = ents[eI];

                    var type = GetEntityTypeByTypeName(ent.Type);
                    var entity = (Component_Entity)scene.CreateComponent(type);
                    newObjects.Add(entity);

                    //mark local storage entity id
                    entity.Identifier = "LocalStorage:" + ent.Id.ToString();

                    entity.Name = ent.Name;

                    //set initial transform to avoid Zero Scale error and overlapping
                    {
                        // Spreads the entities evenly on a circle of radius 5 in the XY plane:
                        // with 4 entities the angles are 0, 90, 180 and 270 degrees, giving
                        // offsets (5,0), (0,5), (-5,0) and (0,-5). The loop never runs when ents
                        // is empty, so this division never sees a zero length.
                        var perAngle = Math.PI * 2 / ents.Length * eI;
                        var offset = new Vector3(Math.Cos(perAngle), Math.Sin(perAngle), 0) * 5;
                        entity.Transform = new Transform(offset);
                    }

                    entity.Enabled = true;

                    entitiesToObjects[ent.Id] = entity;
                }

                //create components for each link
                {
                    // Link ids from every entity are merged into one set, so a link listed under
                    // both its source and its target is created once.
                    var links = new ESet<long>();
                    foreach (var ent in ents)
                    {
                        if (!LocalStorage.GetLinksByEntity(ent.Id, out var linkIDs, out _))
                        {
                            continue;
                        }
                        foreach (var linkID in linkIDs)
                            links.AddWithCheckAlreadyContained(linkID);
                    }

                    foreach (var linkID in links)
                    {
                        if (!LocalStorage.GetLinkData(linkID, out var linkData))
                        {
                            continue;
                        }

                        // A link is created only when both of its ends were created above; any
                        // other link is skipped.
                        if (entitiesToObjects.ContainsKey(linkData.Source) &&
                            entitiesToObjects.ContainsKey(linkData.Target))
                        {
                            var objSource = entitiesToObjects[linkData.Source];
                            var objTarget = entitiesToObjects[linkData.Target];

                            {
                                // The link is a child of the source entity and its Destination
                                // references the target entity.
                                var link = objSource.CreateComponent<Component_Link>();
                                link.Destination = ReferenceUtility.MakeThisReference(link, objTarget);
                                link.Enabled = true;
                            }
                        }
                    }
                }
            }

            // Skipped when the storage returned no entities.
            if (newObjects.Count > 0)
            {
                var document = docWindow.Document;

                var u = new UndoActionComponentCreateDelete(document, newObjects, true);
                document.UndoSystem.CommitAction(u);

                document.Modified = true;
            }
        }

        /// <summary>
        /// Called from OnRegister, but adds nothing.
        /// </summary>
        static void AddToRibbonDefaultConfiguration()
        {
        }

        void EditorAPI_GetEditorActionStateEvent(EditorAction.GetStateContext context)
        {
        }

        void EditorAPI_EditorActionClickEvent(EditorAction.ClickContext context)
        {
        }

        /// <summary>
        /// Returns its input unchanged, so every string passed through it is shown exactly as
        /// written.
        /// </summary>
        static string Translate(string text) => text;

        /// <summary>
        /// Adds roots only to a resources-mode browser whose parent is the resources window, and
        /// leaves other browsers untouched.
        /// </summary>
        void ContentBrowser_UpdateDataEvent(ContentBrowser sender, IList<ContentBrowser.Item> roots)
        {
            //append to existing roots
            if (sender.Mode == ContentBrowser.ModeEnum.Resources && sender.Parent is ResourcesWindow)
            {
                //projects
                {
                    var rootProjects = new ContentBrowserItem_Virtual(sender, null, "Projects");
                    rootProjects.imageKey = "Folder";
                    // Both roots are inserted at index 0, so "Local Storage", inserted second,
                    // ends up above "Projects", and both sit above the existing roots.
                    roots.Insert(0, rootProjects);

                    // A failed read becomes an empty array, so the Projects folder still appears,
                    // with no children.
                    if (!LocalStorage.GetProjects(out var projects, out _))
                    {
                        projects = new LocalStorage.ProjectData[0];
                    }
                    foreach (var project in projects)
                    {
                        var item = new ContentBrowserItem_Project(sender, rootProjects, project.Name);
                        // The project id is stored in Tag; the context menu uses only the item's
                        // text.
                        item.Tag = project.Id;
                        rootProjects.children.Add(item);
                    }
                }

                //local storage
                {
                    var rootLocalStorage = new ContentBrowserItem_Virtual(sender, null, "Local Storage");
                    rootLocalStorage.imageKey = "Folder";
                    rootLocalStorage.expandAtStartup = true;
                    roots.Insert(0, rootLocalStorage);

                    // Fixed groups, each pairing display text with the type name used to query
                    // storage, add entities and pick an Entity_ class, for example "Person" maps
                    // to RenneTor.Entity_Person.
                    var types = new List<(string, string)>();
                    types.Add(("Persons", "Person"));
                    types.Add(("Companies", "Company"));
                    types.Add(("Events", "Event"));

                    foreach (var (text, typeName) in types)
                    {
                        var groupItem = new ContentBrowserItem_EntityTypeGroup(sender, rootLocalStorage, text, typeName);
                        groupItem.imageKey = "Folder";
                        groupItem.expandAtStartup = true;
                        rootLocalStorage.children.Add(groupItem);

                        // A group whose entities cannot be read stays in the tree as an empty
                        // folder.
                        if (!LocalStorage.GetEntities(typeName, out var entities))
                        {
                            continue;
                        }
                        foreach (var entity in entities)
                        {
                            var item = new ContentBrowserItem_Entity(sender, groupItem, entity.Name, entity.Id, entity.Type);
                            groupItem.children.Add(item);
                        }
                    }
                }


                if (!resourcesWindowsEventsInitialized)
                {
                    resourcesWindowsEventsInitialized = true;

                    // A single handler covers all three item kinds by trying each cast in turn; an
                    // item that matches none of them adds no menu entries.
                    sender.ShowContextMenuEvent += delegate (ContentBrowser contentBrowser, ContentBrowser.Item contentItem, List<KryptonContextMenuItemBase> items)
                    {
                        {
                            var projectItem = contentItem as ContentBrowserItem_Project;
                            if (projectItem != null)
                            {
                                var item1 = new KryptonContextMenuItem(Translate("Generate Scene"), null, delegate (object s, EventArgs e)
                                {
                                    // Opens a new scene named after the project and runs
                                    // GenerateGraph on the window that is returned.
                                    GenerateGraph(EditorAPI.OpenNewScene(projectItem.text));
                                });
                                item1.Enabled = true;
                                items.Add(item1);

                                var item2 = new KryptonContextMenuItem(Translate("New Scene"), null, delegate (object s, EventArgs e)
                                  {
                                      EditorAPI.OpenNewScene(projectItem.text);
                                  });
                                item2.Enabled = true;
                                items.Add(item2);
                            }
                        }
                        {
                            var groupItem = contentItem as ContentBrowserItem_EntityTypeGroup;
                            if (groupItem != null)
                            {
                                // The label uses the raw type name, for example "Add Person", and
                                // is not passed through Translate.
                                var text = "Add " + groupItem.typeName;
                                var item = new KryptonContextMenuItem(text, EditorResourcesCache.New, delegate (object s, EventArgs e)
                                {
                                    NewEntityDialog(groupItem.typeName);
                                });
                                item.Enabled = true;
                                items.Add(item);
                            }
                        }
                        {
                            var entityItem = contentItem as ContentBrowserItem_Entity;
                            if (entityItem != null)
                            {
                                var item1 = new KryptonContextMenuItem(Translate("Edit"), EditorResourcesCache.Edit, delegate (object s, EventArgs e)
                                {
                                    // Only the id is passed; the dialog reloads the entity's
                                    // current data from storage.
                                    EditEntityDialog(entityItem.id);
                                });
                                item1.Enabled = true;
                                items.Add(item1);

                                var item2 = new KryptonContextMenuItem(Translate("Delete"), EditorResourcesCache.Delete, delegate (object s, EventArgs e)
                                {
                                    // The item text is used only in the confirmation question.
                                    DeleteEntityDialog(entityItem.id, entityItem.text);
                                });
                                item2.Enabled = true;
                                items.Add(item2);
                            }
                        }
                    };
                }
            }
        }

        /// <summary>
        /// The validation delegate always returns true, so the form accepts any Name, including the
        /// empty default. After a successful add, the resources browser is rebuilt so the new item
        /// appears under its group.
        /// </summary>
        void NewEntityDialog(string typeName)
        {
            var properties = new NewOrEditEntityProperties(typeName);
            var form = new SpecifyParametersForm("New Entity", properties, delegate (ref string error)
            {
                return true;
            });
            if (form.ShowDialog() != DialogResult.OK)
                return;

            // If the add fails, the dialog returns without refreshing the browser.
            if (!LocalStorage.AddEntity(properties.Type, properties.Name, null, out _, out _))
            {
                return;
            }

            var resourcesWindow = EditorAPI.FindWindow<ResourcesWindow>();
            if (resourcesWindow != null)
                resourcesWindow.ContentBrowser1.UpdateData();
        }

        /// <summary>
        /// Returns silently if the id can no longer be read from storage, for example when the
        /// entity was deleted after the tree was built.
        /// </summary>
        void EditEntityDialog(long id)
        {
            if (!LocalStorage.GetEntityData(id, out var entityData))
            {
                return;
            }

            var properties = new NewOrEditEntityProperties(entityData.Type);
            properties.Name = entityData.Name;
            var form = new SpecifyParametersForm("Edit Entity", properties, delegate (ref string error)
            {
                return true;
            });
            if (form.ShowDialog() != DialogResult.OK)
                return;


            // Type is written back unchanged because the form cannot edit it.
            if (!LocalStorage.EditEntity(id, properties.Type, properties.Name, null, out _))
            {
                return;
            }

            var resourcesWindow = EditorAPI.FindWindow<ResourcesWindow>();
            if (resourcesWindow != null)
                resourcesWindow.ContentBrowser1.UpdateData();
        }

        void DeleteEntityDialog(long id, string entityText)
        {
            // The question shows the item's display text, producing "Delete '<text>'?".
            var text = string.Format(Translate(@"Delete '{0}'?"), entityText);
            if (EditorMessageBox.ShowQuestion(text, EMessageBoxButtons.YesNo) != EDialogResult.Yes)
                return;

            // If the delete fails, the tree is not refreshed and the item stays visible.
            if (!LocalStorage.DeleteEntity(id, out _))
            {
                return;
            }

            var resourcesWindow = EditorAPI.FindWindow<ResourcesWindow>();
            if (resourcesWindow != null)
                resourcesWindow.ContentBrowser1.UpdateData();
        }

        /// <summary>
        /// Runs when a browser item is about to be turned into a scene object. For entity items it
        /// sets the Entity_ type and packs ("Entity", id) as creation data; other items are left
        /// unchanged.
        /// </summary>
        void EditorAPI_GetObjectToCreateByContentBrowserItemEvent(ContentBrowser.Item item, ref Metadata.TypeInfo objectType, ref string referenceToObject, ref object anyData)
        {
            if (item is ContentBrowserItem_Entity entityItem)
            {
                objectType = GetEntityTypeByTypeName(entityItem.typeName);
                anyData = Tuple.Create("Entity", entityItem.id);
            }
        }

        /// <summary>
        /// Consumes the ("Entity", id) tuple packed by the handler above and creates the component
        /// under createTo.
        /// </summary>
        void Component_Scene_DocumentWindow_CreateObjectByCreationDataEvent(Metadata.TypeInfo objectType, string referenceToObject, object anyData, Component createTo, ref Component newObject)
        {
            if (anyData is Tuple<string, long> tuple && tuple.Item1 == "Entity")
            {
                var id = tuple.Item2;

                var entity = createTo.CreateComponent(objectType, -1, false, false) as Component_Entity;
                newObject = entity;

                //mark local storage entity id
                entity.Identifier = "LocalStorage:" + tuple.Item2.ToString();

                // The entity is created and tagged even when this lookup fails; it then keeps its
                // default name.
                if (LocalStorage.GetEntityData(id, out var entityData))
                {
                    entity.Name = entityData.Name;
                }
            }
        }

        /// <summary>
        /// A left press on an entity starts a link drag: the source is stored in the window's Tag
        /// and the press is marked handled. A press anywhere else is left to normal handling.
        /// </summary>
        void Component_Scene_DocumentWindow_Viewport_MouseDown_AfterTransformTool(Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled)
        {
            if (button == EMouseButtons.Left)
            {
                var selectedItem = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                if (selectedItem != null)
                {
                    sender.Tag = Tuple.Create("LinkCreation", selectedItem);
                    handled = true;
                }
            }
        }

        /// <summary>
        /// Ends a drag begun on mouse down, whichever button is released. Releasing over a
        /// different entity creates a link under the source that points at it and commits it for
        /// undo; releasing elsewhere or over the source creates nothing. In both cases the Tag is
        /// cleared, which ends the drag.
        /// </summary>
        void Component_Scene_DocumentWindow_Viewport_MouseUp_AfterTransformTool(Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled, ref bool skipSelectionByButtonInMouseUp)
        {
            if (sender.Tag is Tuple<string, Component_Entity> tuple && tuple.Item1 == "LinkCreation")
            {
                var src = tuple.Item2;
                var dest = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                if (dest != null && src != dest)
                {
                    var newComponents = new List<Component>();

                    var link = src.CreateComponent<Component_Link>();
                    newComponents.Add(link);

                    link.Destination = ReferenceUtility.MakeThisReference(link, dest);
                    link.Enabled = true;

                    if (newComponents.Count > 0)
                    {
                        var document = sender.Document;
                        var u = new UndoActionComponentCreateDelete(document, newComponents, true);
                        document.UndoSystem.CommitAction(u);
                        document.Modified = true;
                    }

                    handled = true;
                    // This also suppresses the selection change that the mouse up would otherwise
                    // make.
                    skipSelectionByButtonInMouseUp = true;
                }
                sender.Tag = null;
            }
        }

        /// <summary>
        /// While a link drag is active, draws a preview arrow each frame from the source toward the
        /// hovered entity, or toward the mouse position when no entity is under it.
        /// </summary>
        void Component_Scene_DocumentWindow_Viewport_UpdateBeforeOutputEvent(Component_Scene_DocumentWindow sender, Viewport viewport)
        {
            if (sender.Tag is Tuple<string, Component_Entity> tuple && tuple.Item1 == "LinkCreation")
            {
                var src = tuple.Item2;
                var dest = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                // The condition reduces to "not hovering the source itself", so hovering the
                // source draws nothing.
                if ((dest != null && src != dest) || dest == null)
                {
                    var origin = src.TransformV.Position;

                    Vector3? end = null;
                    if (dest != null)
                        end = dest.TransformV.Position;
                    else
                    {
                        var ray = viewport.CameraSettings.GetRayByScreenCoordinates(viewport.MousePosition);

                        var fr = viewport.CameraSettings.Frustum;
                        var dir = fr.Rotation.GetForward();
                        // The plane passes through the source and faces along the camera's forward
                        // direction, so the arrow's free end stays at the source's depth under the
                        // cursor; if the ray misses the plane, no arrow is drawn.
                        var plane = Plane.FromPointAndNormal(origin, dir);

                        if (plane.Intersects(ray, out var scale))
                            end = ray.GetPointOnRay(scale);
                    }

                    if (end != null)
                    {
                        var renderer = viewport.Simple3DRenderer;

                        renderer.SetColor(new ColorValue(0.15, 0.55, 0.8, 0.8));

                        // The arrow is drawn from the ray returned by Component_Link.GetVisualRay,
                        // not from the raw source-to-end ray.
                        var arrow = Component_Link.GetVisualRay(new Ray(origin, (Vector3)end - origin));
                        renderer.AddArrow(arrow.Origin, arrow.GetEndPoint(), 0.5);
                    }
                }
            }
        }
    }
}
