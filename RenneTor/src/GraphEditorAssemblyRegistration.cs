/*
 * Hooks scene-editor viewport events and registers an editor action, but only when the application
 * runs as the editor, so entities can be linked by dragging and a sample graph can be generated. A
 * left mouse-down over an entity stores a ("LinkCreation", entity) tuple in the document window's
 * Tag. Each viewport update reads that Tag to draw a preview arrow. Mouse-up reads it again to
 * create a link component on the source entity, then clears it. The Tag is the only state the
 * three handlers share, so they rely on the down, update, up order. Both link creation and graph
 * generation commit their new components as one undo action and mark the document modified.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RenneTor.Editor;
using RenneTor.Properties;

namespace RenneTor
{
    public class GraphEditorAssemblyRegistration : AssemblyUtility.AssemblyRegistration
    {
        /// <summary>
        /// Outside the editor application type nothing is subscribed and no action is registered.
        /// </summary>
        public override void OnRegister()
        {
            if (EngineApp.ApplicationType == EngineApp.ApplicationTypeEnum.Editor)
            {
                Component_Scene_DocumentWindow.Viewport_MouseDown_AfterTransformTool += SceneEditor_Viewport_MouseDown_AfterTransformTool;
                Component_Scene_DocumentWindow.Viewport_MouseUp_AfterTransformTool += SceneEditor_Viewport_MouseUp_AfterTransformTool;
                Component_Scene_DocumentWindow.Viewport_UpdateBeforeOutputEvent += SceneEditor_Viewport_UpdateBeforeOutputEvent;

                RegisterEditorActions();
            }
        }

        void SceneEditor_Viewport_MouseDown_AfterTransformTool( Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled )
        {
            // Only a left-button press over an entity starts a drag; clicking empty space leaves
            // Tag untouched and the event unhandled.
            if( button == EMouseButtons.Left )
            {
                //start link creation
                var item = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                if( item != null )
                {
                    // The string key lets the other handlers tell this drag state apart from any
                    // other object that might sit in Tag.
                    sender.Tag = Tuple.Create( "LinkCreation", item );
                    handled = true;
                }
            }
        }

        void SceneEditor_Viewport_MouseUp_AfterTransformTool( Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled, ref bool skipSelectionByButtonInMouseUp )
        {
            var data = sender.Tag as Tuple<string, Component_Entity>;
            // A Tag of another type, or without the key, is ignored, so a mouse-up with no prior
            // drag does nothing.
            if( data != null && data.Item1 == "LinkCreation" )
            {
                var sourceEntity = data.Item2;
                var destinationEntity = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                // Releasing over empty space or over the source entity itself creates nothing, but
                // the Tag is still cleared below.
                if( destinationEntity != null && sourceEntity != destinationEntity )
                {
                    //create link

                    var addedObjects = new List<Component>();

                    var link = sourceEntity.CreateComponent<Component_Link>( -1, false, true );
                    addedObjects.Add( link );
                    link.Destination = ReferenceUtility.MakeThisReference( link, destinationEntity, "" );
                    link.Enabled = true;

                    if (addedObjects.Count != 0)
                    {
                        var document = sender.Document;
                        // Committing the new link as an undo action lets the user undo the drag in
                        // one step.
                        var action = new UndoActionComponentCreateDelete(document, addedObjects, true);
                        document.UndoSystem.CommitAction(action);
                        document.Modified = true;
                    }

                    handled = true;
                    // Marks the release as consumed and sets the flag that skips selection by
                    // button on mouse-up.
                    skipSelectionByButtonInMouseUp = true;
                }

                // Clearing Tag ends the drag, so later updates stop drawing the preview arrow.
                sender.Tag = null;
            }
        }

        /// <summary>
        /// Runs on viewport updates and, while a drag is active, draws an arrow from the source
        /// entity toward the hovered entity or, over empty space, toward the pointer.
        /// </summary>
        void SceneEditor_Viewport_UpdateBeforeOutputEvent( Component_Scene_DocumentWindow sender, Viewport viewport )
        {
            var data = sender.Tag as Tuple<string, Component_Entity>;
            if( data != null && data.Item1 == "LinkCreation" )
            {
                var sourceEntity = data.Item2;
                var destinationEntity = sender.GetMouseOverObjectToSelectByClick() as Component_Entity;
                // The condition reduces to "not hovering the source itself": hovering another
                // entity, or nothing, draws an arrow.
                if( ( destinationEntity != null && sourceEntity != destinationEntity ) || destinationEntity == null )
                {
                    var source = sourceEntity.TransformV.Position;
                    Vector3? destination;
                    if( destinationEntity != null ) destination = destinationEntity.TransformV.Position;
                    else
                    {
                        var ray = viewport.CameraSettings.GetRayByScreenCoordinates( viewport.MousePosition );
                        var frustum = viewport.CameraSettings.Frustum;
                        // A plane through the source, facing along the camera's forward direction,
                        // keeps the arrow's free end at the source's depth so it tracks the mouse
                        // on screen.
                        var plane = Plane.FromPointAndNormal( source, frustum.Rotation.GetForward() );
                        double scale;
                        // If the pointer ray misses the plane, destination stays null and no arrow
                        // is drawn this frame.
                        if( plane.Intersects( ray, out scale ) ) destination = ray.GetPointOnRay( scale );
                        else destination = null;
                    }

                    if (destination.HasValue)
                    {
                        var r = viewport.Simple3DRenderer;
                        r.SetColor(new ColorValue(0.15, 0.55, 0.8, 0.8), true);

                        // The arrow follows the ray returned by Component_Link.GetVisualRay for
                        // the raw source-to-destination ray, not the raw ray itself.
                        var linkRay = Component_Link.GetVisualRay(new Ray(source, destination.Value - source));
                        r.AddArrow(linkRay.Origin, linkRay.GetEndPoint(), 0.5, 0.0, true, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Sample entity record: Id is the key that links refer to, and Type selects the entity
        /// class.
        /// </summary>
        class EntityData
        {
            public long Id;
            public string Name;
            public string Type;
        }

        class LinkData
        {
            /// <summary>
            /// Source and Target hold entity Ids, not list indices.
            /// </summary>
            public long Source;
            public long Target;
        }

        /// <summary>
        /// Falls back to the plain entity type when no "RenneTor.Entity_" type exists for the name,
        /// so an unknown Type still yields an entity.
        /// </summary>
        static Metadata.TypeInfo GetEntityTypeByTypeName( string typeName )
        {
            // For example, Type "Person" looks up "RenneTor.Entity_Person".
            var type = MetadataManager.GetType( "RenneTor.Entity_" + typeName );
            if( type == null )
                type = MetadataManager.GetTypeOfNetType( typeof( Component_Entity ) );
            return type;
        }

        static void RegisterEditorActions()
        {
            var action = new EditorAction();
            action.Name = "Generate Graph";
            action.Description = "Generates a graph in the scene.";
            action.ImageSmall = Resources.Default_16;
            action.ImageBig = Resources.Default_32;
            action.QatSupport = true;
            action.ContextMenuSupport = EditorContextMenuWinForms.MenuTypeEnum.General | EditorContextMenuWinForms.MenuTypeEnum.Document;

            action.GetState += delegate ( EditorAction.GetStateContext context )
            {
                // The action is enabled only when the focused document window is a scene editor;
                // otherwise Enabled is left as the context set it.
                var sceneEditor = context.ObjectsInFocus.DocumentWindow as Component_Scene_DocumentWindow;
                if( sceneEditor != null )
                    context.Enabled = true;
            };

            action.Click += delegate ( EditorAction.ClickContext context )
            {
                var sceneEditor = context.ObjectsInFocus.DocumentWindow as Component_Scene_DocumentWindow;
                if( sceneEditor != null )
                {
                    var scene = sceneEditor.Scene;

                    // Entities are centered on the 2D editor camera's position, or on the origin
                    // if that camera is unset; Z is forced to 0 below.
                    var cameraPosition = Vector3.Zero;
                    if( scene.CameraEditor2D.Value != null )
                        cameraPosition = scene.CameraEditor2D.Value.TransformV.Position;

                    var addedObjects = new List<Component>();

                    var entitiesData = new List<EntityData>();
                    entitiesData.Add( new EntityData() { Id = 1, Name = "Alex Miller", Type = "Person" } );
                    entitiesData.Add( new EntityData() { Id = 2, Name = "Sam Carter", Type = "Person" } );
                    entitiesData.Add( new EntityData() { Id = 3, Name = "Jordan Lee", Type = "Person" } );
                    entitiesData.Add( new EntityData() { Id = 4, Name = "Taylor Brooks", Type = "Person" } );
                    entitiesData.Add( new EntityData() { Id = 5, Name = "Sample Corp", Type = "Company" } );

                    var linksData = new List<LinkData>();
                    linksData.Add( new LinkData() { Source = 5, Target = 2 } );
                    linksData.Add( new LinkData() { Source = 5, Target = 3 } );

                    //CreateComponent

                    var entitiesById = new Dictionary<long, Component_Entity>();
                    for( int nEntity = 0; nEntity < entitiesData.Count; nEntity++ )
                    {
                        var entityData = entitiesData[ nEntity ];
                        var componentType = GetEntityTypeByTypeName( entityData.Type );
                        var newEntity = (Component_Entity)scene.CreateComponent( componentType, -1, false, true );

                        addedObjects.Add( newEntity );
                        // For example, Id 3 gives the Identifier "LocalStorage:3".
                        newEntity.Identifier = "LocalStorage:" + entityData.Id;
                        newEntity.Name = entityData.Name;

                        // Entities sit on a circle of radius 2 at equal angles. With 5 entities,
                        // index 1 gets 2π/5 (72°) and lands about (+0.62, +1.90) from the center.
                        var angle = 2 * Math.PI * nEntity / entitiesData.Count;
                        var position = new Vector3( cameraPosition.X, cameraPosition.Y, 0 ) + new Vector3( Math.Cos( angle ), Math.Sin( angle ), 0.0 ) * 2.0;
                        newEntity.Transform = new Transform( position );
                        newEntity.Enabled = true;

                        // A repeated Id would overwrite the earlier entry, so links would attach
                        // to the last entity with that Id.
                        entitiesById[ entityData.Id ] = newEntity;
                    }

                    foreach( var linkData in linksData )
                    {
                        // A link naming an Id with no created entity is skipped rather than
                        // failing.
                        if( entitiesById.ContainsKey( linkData.Source ) && entitiesById.ContainsKey( linkData.Target ) )
                        {
                            var sourceEntity = entitiesById[ linkData.Source ];
                            var destinationEntity = entitiesById[ linkData.Target ];

                            var link = sourceEntity.CreateComponent<Component_Link>( -1, false, true );
                            addedObjects.Add( link );
                            link.Destination = ReferenceUtility.MakeThisReference( link, destinationEntity, "" );
                            link.Enabled = true;
                        }
                    }


                    // All entities and links share one undo action, so a single undo removes the
                    // whole generated graph.
                    if (addedObjects.Count != 0)
                    {
                        var document = context.ObjectsInFocus.DocumentWindow.Document;
                        var undoAction = new UndoActionComponentCreateDelete(document, addedObjects, true);
                        document.UndoSystem.CommitAction(undoAction);
                        document.Modified = true;
                    }


                }
            };

            // Registration exposes the action with the toolbar and context-menu support configured
            // above.
            EditorActions.Register( action );
        }
    }
}
