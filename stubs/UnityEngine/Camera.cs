// Stand-in for the Unity engine's Camera, written from the game's callers: the settings the game sets, Camera.main,
// and the real projection for ScreenPointToRay. It renders nothing: Render() leaves the camera's background
// colour in its target texture, which is what ReadPixels then reads.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool orthographic;
        public float orthographicSize = 5f;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in StandIn.Objects)
                {
                    if (go._destroyed || !go.activeInHierarchy || !go.CompareTag("MainCamera")) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled) return cam;
                }
                return null;
            }
        }

        float PixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
        float PixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }
        public float aspect { get { return PixelHeight > 0f ? PixelWidth / PixelHeight : 1f; } }

        /// <summary>Renders nothing; the target texture now holds the background colour.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture._content = backgroundColor;
        }

        /// <summary>The ray from the near plane through a screen point (pixels, bottom-left origin).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float x = PixelWidth > 0f ? pos.x / PixelWidth * 2f - 1f : 0f;
            float y = PixelHeight > 0f ? pos.y / PixelHeight * 2f - 1f : 0f;
            Transform t = transform;
            if (orthographic)
            {
                var local = new Vector3(x * orthographicSize * aspect, y * orthographicSize, nearClipPlane);
                return new Ray(t.position + t.rotation * local, t.forward);
            }
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(x * tanHalf * aspect, y * tanHalf, 1f);
            return new Ray(t.position + t.rotation * (dir * nearClipPlane), t.rotation * dir);
        }
    }
}
