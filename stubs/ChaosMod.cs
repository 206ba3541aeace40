// Stand-in for the optional ChaosMod plug-in: the two static fields that ChaosLink reads.
namespace ChaosMod
{
    public class ChaosPlugin
    {
        public static bool Active;
        public static float Multiplier = 1f;
    }
}
