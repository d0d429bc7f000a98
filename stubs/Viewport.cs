// Stand-in for the engine's rendering viewport; no renderer is rebuilt here. The 2D editor camera
// looks straight down on the XY plane at a fixed scale, and Simple3DRenderer draws flat onto the
// scene window with GDI+.
using System;
using System.Drawing;

namespace RenneTor
{
    public class Viewport
    {
        /// <summary>
        /// The mouse in pixels from the top left corner of the viewport.
        /// </summary>
        public Vector2 MousePosition;
        public ViewportCameraSettings CameraSettings;
        public Simple3DRenderer Simple3DRenderer;
    }

    public class ViewportCameraSettings
    {
        public const double PixelsPerUnit = 40;

        readonly Vector3 position;
        readonly Size sizeInPixels;

        public ViewportCameraSettings(Vector3 position, Size sizeInPixels)
        {
            this.position = position;
            this.sizeInPixels = sizeInPixels;
        }

        public CameraFrustum Frustum { get; } = new CameraFrustum();

        public Ray GetRayByScreenCoordinates(Vector2 screen)
        {
            var x = position.X + (screen.X - sizeInPixels.Width / 2.0) / PixelsPerUnit;
            var y = position.Y - (screen.Y - sizeInPixels.Height / 2.0) / PixelsPerUnit;
            return new Ray(new Vector3(x, y, position.Z), Frustum.Rotation.GetForward() * 1000);
        }

        public PointF ProjectToScreenCoordinates(Vector3 point)
        {
            return new PointF(
                (float)((point.X - position.X) * PixelsPerUnit + sizeInPixels.Width / 2.0),
                (float)(sizeInPixels.Height / 2.0 - (point.Y - position.Y) * PixelsPerUnit));
        }
    }

    public class CameraFrustum
    {
        public CameraRotation Rotation { get; } = new CameraRotation();
    }

    public class CameraRotation
    {
        public Vector3 GetForward() => new Vector3(0, 0, -1);
    }

    public class Simple3DRenderer
    {
        readonly Graphics graphics;
        readonly ViewportCameraSettings camera;
        Color color = Color.White;

        public Simple3DRenderer(Graphics graphics, ViewportCameraSettings camera)
        {
            this.graphics = graphics;
            this.camera = camera;
        }

        public void SetColor(ColorValue value, bool depthTest = false)
        {
            color = Color.FromArgb((int)(value.Alpha * 255), (int)(value.Red * 255), (int)(value.Green * 255), (int)(value.Blue * 255));
        }

        /// <summary>
        /// A line from start to end with a head at the end; thickness is the head's width in
        /// scene units.
        /// </summary>
        public void AddArrow(Vector3 start, Vector3 end, double thickness, double arrowLength = 0, bool solid = true, double lineThickness = 0)
        {
            var from = camera.ProjectToScreenCoordinates(start);
            var to = camera.ProjectToScreenCoordinates(end);
            var length = Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
            if (length == 0)
                return;
            var head = (float)(thickness * ViewportCameraSettings.PixelsPerUnit / 2);
            var dx = (float)((to.X - from.X) / length);
            var dy = (float)((to.Y - from.Y) / length);
            using (var pen = new Pen(color, 2))
            using (var brush = new SolidBrush(color))
            {
                graphics.DrawLine(pen, from, to);
                graphics.FillPolygon(brush, new[] {
                    to,
                    new PointF(to.X - dx * head - dy * head / 2, to.Y - dy * head + dx * head / 2),
                    new PointF(to.X - dx * head + dy * head / 2, to.Y - dy * head - dx * head / 2) });
            }
        }
    }
}
