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
                // Pointing the forward axis away from the camera makes the sprite face it; the camera's
                // up keeps it upright.
                Vector3 lookAt = this.transform.position - cam.transform.position;
                this.transform.rotation = Quaternion.LookRotation(lookAt, cam.transform.up);
            }
        }
    }
}
