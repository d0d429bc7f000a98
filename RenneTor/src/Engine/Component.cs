using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RenneTor
{
    /// <summary>
    /// A node of the scene tree: a named object with child components.
    /// </summary>
    public class Component
    {
        readonly List<Component> components = new List<Component>();

        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;

        [Browsable(false)]
        public Component Parent { get; private set; }

        [Browsable(false)]
        public ReadOnlyCollection<Component> Components => components.AsReadOnly();

        [Browsable(false)]
        public Component_Scene ParentScene
        {
            get
            {
                for (var component = this; component != null; component = component.Parent)
                {
                    if (component is Component_Scene scene)
                        return scene;
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a child of the type, named after the type; with setUniqueName a number keeps
        /// the name apart from its siblings'.
        /// </summary>
        public Component CreateComponent(Metadata.TypeInfo type, int insertIndex = -1, bool enabled = true, bool setUniqueName = false)
        {
            var component = (Component)Activator.CreateInstance(type.Type);
            component.Name = type.Name;
            for (int n = 2; setUniqueName && components.Exists(c => c.Name == component.Name); n++)
                component.Name = type.Name + " " + n;
            component.Enabled = enabled;
            AddComponent(component, insertIndex);
            return component;
        }

        public T CreateComponent<T>(int insertIndex = -1, bool enabled = true, bool setUniqueName = false) where T : Component
        {
            return (T)CreateComponent(MetadataManager.GetTypeOfNetType(typeof(T)), insertIndex, enabled, setUniqueName);
        }

        public void AddComponent(Component component, int insertIndex = -1)
        {
            component.Parent = this;
            components.Insert(insertIndex == -1 ? components.Count : insertIndex, component);
        }

        public void RemoveFromParent()
        {
            Parent.components.Remove(this);
            Parent = null;
        }

        /// <summary>
        /// Draws the component into the viewport; called for each enabled component on every repaint.
        /// </summary>
        public virtual void OnRender(Viewport viewport)
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Component_ObjectInSpace : Component
    {
        public Transform Transform { get; set; } = new Transform(Vector3.Zero);

        [Browsable(false)]
        public Transform TransformV => Transform;
    }

    public class Component_Camera : Component_ObjectInSpace
    {
    }

    public class Component_Scene : Component
    {
        [Browsable(false)]
        public Reference<Component_Camera> CameraEditor2D { get; set; } = new Reference<Component_Camera>(null);
    }

    public class Reference<T> where T : Component
    {
        public T Value { get; }

        public Reference(T value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value?.Name ?? "";
        }
    }

    public static class ReferenceUtility
    {
        /// <summary>
        /// Makes a reference from the owner to the target; path names a member of the target and
        /// is empty for the target itself.
        /// </summary>
        public static Reference<T> MakeThisReference<T>(Component owner, T target, string path = "") where T : Component
        {
            return new Reference<T>(target);
        }
    }
}
