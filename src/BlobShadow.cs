/*
 * Each frame, moves a shadow object to the point where the ray from the light source through the
 * caster meets a plane. The plane is rebuilt from the serialized position and normal on Start,
 * after deserialization, or when UpdateSurface is called. Turning the shadow on re-enables the
 * component. When the shadow toggle finishes lerping to off, the component disables itself and
 * stops projecting.
 */
namespace BrisaTec.Ccg
{
    using UnityEngine;

    public class BlobShadow : MonoBehaviour, ISerializationCallbackReceiver
    {
        public bool IsOn
        {
            get
            {
                return Shadow.IsOn;
            }

            set
            {
                Shadow.IsOn = value;
                if (value)
                {
                    enabled = true;
                }
            }
        }
        public Transform LightSource;
        public Transform ShadowCaster;

        public LerpToggle Shadow;
        public Vector3 SurfacePosition;
        public Vector3 SurfaceNormal;
        private Plane surface;

        /// <summary>
        /// Call this after changing SurfacePosition or SurfaceNormal, because the cached plane is
        /// not rebuilt otherwise.
        /// </summary>
        public void UpdateSurface()
        {
            surface = new Plane(SurfaceNormal, SurfacePosition);
        }

        private void OnEnable()
        {
            Shadow.OnLerpComplete += OnLerpComplete;
        }

        private void OnDisable()
        {
            Shadow.OnLerpComplete -= OnLerpComplete;
        }

        private void OnDestroy()
        {
            Shadow.OnLerpComplete -= OnLerpComplete;
        }

        private void Start()
        {
            UpdateSurface();
        }

        private void Update()
        {
            Vector3 ray = ShadowCaster.position - LightSource.transform.position;
            var mousePosInWorld = new Ray(LightSource.transform.position, ray);

            float rayLength;
            // Raycast fails when the ray is parallel to the plane or points away from it, and the
            // shadow then keeps its last position.
            if (surface.Raycast(mousePosInWorld, out rayLength))
            {
                Shadow.transform.position = mousePosInWorld.GetPoint(rayLength);
            }
        }

        private void OnLerpComplete(object sender, LerpCompleteArgs args)
        {
            if (!args.IsOn)
            {
                enabled = false;
            }
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            UpdateSurface();
        }
    }
}
