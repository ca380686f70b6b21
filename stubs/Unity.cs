// Stand-in for the Unity engine: only the types that the plug-in and the game's stand-in use.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }
}
