using System;
using RenneTor.Editor;

namespace RenneTor
{
    /// <summary>
    /// A link from its parent entity to the Destination entity, drawn as an arrow.
    /// </summary>
    public class Component_Link : Component
    {
        public Reference<Component_Entity> Destination { get; set; } = new Reference<Component_Entity>(null);

        /// <summary>
        /// Cuts the ray by the entities' drawn radius at both ends, so the arrow runs from edge to edge.
        /// </summary>
        public static Ray GetVisualRay(Ray ray)
        {
            var length = ray.Direction.Length();
            var cut = Math.Min(Component_Scene_DocumentWindow.MarkerRadius, length / 2);
            var direction = length != 0 ? ray.Direction * (1 / length) : Vector3.Zero;
            return new Ray(ray.Origin + direction * cut, direction * (length - 2 * cut));
        }

        public override void OnRender(Viewport viewport)
        {
            var source = Parent as Component_Entity;
            var destination = Destination.Value;
            if (source != null && destination != null && destination.ParentScene == source.ParentScene)
            {
                var sourcePosition = source.TransformV.Position;
                var ray = GetVisualRay(new Ray(sourcePosition, destination.TransformV.Position - sourcePosition));
                viewport.Simple3DRenderer.SetColor(new ColorValue(0.8, 0.8, 0.8));
                viewport.Simple3DRenderer.AddArrow(ray.Origin, ray.GetEndPoint(), 0.5);
            }
        }
    }
}
