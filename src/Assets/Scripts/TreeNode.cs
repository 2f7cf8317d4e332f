/*
 * Plain record for one Forge upgrade; Capstone is true only for the branch's top tier.
 */
namespace Meltavik
{
    public class TreeNode
    {
        public Branch Branch;
        public int Tier;
        public string Name;
        public string Desc;
        public string Glyph;
        public int Cost;

        public bool Capstone { get { return Tier == Meta.TierCount; } }
    }
}
