// Stand-in for UnityEngine.Camera (Unity engine API): holds its settings and does real projection maths from its Transform; nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private float m_Aspect = -1f;
        [SerializeField] private Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        [field: SerializeField] public float fieldOfView { get; set; } = 60f;
        [field: SerializeField] public bool orthographic { get; set; }
        [field: SerializeField] public float orthographicSize { get; set; } = 5f;
        [field: SerializeField] public float nearClipPlane { get; set; } = 0.3f;
        [field: SerializeField] public float farClipPlane { get; set; } = 1000f;
        [field: SerializeField] public float depth { get; set; }
        [field: SerializeField] public int cullingMask { get; set; } = -1;
        [field: SerializeField] public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        [field: SerializeField] public DepthTextureMode depthTextureMode { get; set; }

        public static Camera current { get; internal set; }

        public static Camera main
        {
            get
            {
                foreach (var cam in liveCameras())
                {
                    if (cam.isMainCamera()) return cam;
                }
                return null;
            }
        }

        public static Camera[] allCameras => liveCameras().ToArray();

        public static int allCamerasCount => liveCameras().Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            if (cameras == null) throw new ArgumentNullException(nameof(cameras));
            var live = liveCameras();
            if (cameras.Length < live.Count) throw new ArgumentException("Passed in array to fill with cameras is too small to hold the number of cameras.");
            for (int i = 0; i < live.Count; i++) cameras[i] = live[i];
            return live.Count;
        }

        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                var pr = pixelRect;
                return pr.height > 0f ? pr.width / pr.height : 1f;
            }
            set { m_Aspect = value; }
        }

        public void ResetAspect()
        {
            m_Aspect = -1f;
        }

        public Rect rect
        {
            get { return m_Rect; }
            set { m_Rect = value; }
        }

        public Rect pixelRect
        {
            get
            {
                float sw = Screen.width;
                float sh = Screen.height;
                float x = Mathf.Clamp01(m_Rect.x), y = Mathf.Clamp01(m_Rect.y);
                float xMax = Mathf.Clamp01(m_Rect.x + m_Rect.width), yMax = Mathf.Clamp01(m_Rect.y + m_Rect.height);
                return new Rect(x * sw, y * sh, (xMax - x) * sw, (yMax - y) * sh);
            }
            set
            {
                float sw = Screen.width;
                float sh = Screen.height;
                m_Rect = new Rect(value.x / sw, value.y / sh, value.width / sw, value.height / sh);
            }
        }

        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, where Render draws the camera's view into its
        /// target texture or the screen.
        /// </summary>
        public void Render()
        {
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = halfHeightAt(local.z);
            float halfW = halfH * aspect;
            float vx = halfW != 0f ? 0.5f + local.x / (2f * halfW) : 0.5f;
            float vy = halfH != 0f ? 0.5f + local.y / (2f * halfH) : 0.5f;
            return new Vector3(vx, vy, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            float halfH = halfHeightAt(z);
            float halfW = halfH * aspect;
            var local = new Vector3((position.x - 0.5f) * 2f * halfW, (position.y - 0.5f) * 2f * halfH, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3(pr.x + position.x * pr.width, pr.y + position.y * pr.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            float vx = pr.width != 0f ? (position.x - pr.x) / pr.width : 0f;
            float vy = pr.height != 0f ? (position.y - pr.y) / pr.height : 0f;
            return new Vector3(vx, vy, position.z);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 direction = orthographic
                ? transform.rotation * Vector3.forward
                : (origin - transform.position).normalized;
            return new Ray(origin, direction);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            return ViewportPointToRay(ScreenToViewportPoint(pos));
        }

        // Half the height of the view at distance z along the camera's forward axis.
        private float halfHeightAt(float z)
        {
            if (orthographic) return orthographicSize;
            return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
        }

        private bool isMainCamera()
        {
            return gameObject != null && gameObject.CompareTag("MainCamera");
        }

        private static List<Camera> liveCameras()
        {
            var list = new List<Camera>();
            foreach (var cam in Object.FindObjectsOfType<Camera>())
            {
                if (cam != null && cam.isActiveAndEnabled) list.Add(cam);
            }
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            return list;
        }
    }
}
