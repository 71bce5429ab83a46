namespace BrisaTec.Ccg
{
    using UnityEngine;

    public class Bilboard : MonoBehaviour
    {
        void Update()
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                // Pointing the forward axis at the camera makes the sprite face it; the camera's
                // up keeps it upright.
                Vector3 lookAt = cam.transform.position - this.transform.position;
                this.transform.rotation = Quaternion.LookRotation(lookAt, cam.transform.up);
            }
        }
    }
}
