// Stand-in for the Unity engine's animator and humanoid avatars (UnityEngine.dll); not the real engine. Nothing is animated.
namespace UnityEngine
{
    /// <summary>
    /// Only three human bones are listed here; Unity's enum names every humanoid bone, and gives
    /// these three the same numbers.
    /// </summary>
    public enum HumanBodyBones { Hips = 0, Chest = 8, Head = 10 }
    public struct HumanBone { public string boneName, humanName; }
    public struct HumanDescription { public HumanBone[] human; }

    public sealed class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, string> m_bones = new();
        public bool isHuman => m_bones.Count > 0;
    }

    public static class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var a = new Avatar { name = go.name };
            foreach (var b in humanDescription.human ?? Array.Empty<HumanBone>())
                if (Enum.TryParse<HumanBodyBones>(b.humanName?.Replace(" ", ""), true, out var bone)) a.m_bones[bone] = b.boneName;
            return a;
        }
    }

    public sealed class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.m_bones.TryGetValue(humanBoneId, out var n)) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
        }
    }
}
