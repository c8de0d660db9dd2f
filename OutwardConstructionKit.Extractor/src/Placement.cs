namespace OutwardConstructionKit.Extractor
{
    // A position, rotation and scale triple, with the composition operations the flattened output needs.
    internal struct Placement
    {
        public float PX, PY, PZ;
        public float RX, RY, RZ, RW;
        public float SX, SY, SZ;

        /// <summary>
        /// Zero position, the unit quaternion (0,0,0,1) and unit scale, so Then(Identity) and
        /// Identity.Then(p) return the other operand unchanged.
        /// </summary>
        public static Placement Identity =>
            new Placement { RW = 1, SX = 1, SY = 1, SZ = 1 };

        // Applies this transform first and then another one in its own local space - the order
        // a prefab places a child object's source objects under its own transform.
        public Placement Then(Placement child)
        {
            // The child's offset is scaled per axis before rotation, which matches a parent
            // without skew only when its scale is uniform or its rotation is axis-aligned.
            float x = child.PX * SX, y = child.PY * SY, z = child.PZ * SZ;
            // Rotates v by the unit quaternion as v + 2w(q×v) + 2q×(q×v); this line is q×v and the
            // next is q×(q×v).
            float cx = RY * z - RZ * y, cy = RZ * x - RX * z, cz = RX * y - RY * x;
            float tx = RY * cz - RZ * cy, ty = RZ * cx - RX * cz, tz = RX * cy - RY * cx;
            return new Placement
            {
                PX = PX + x + 2 * (RW * cx + tx),
                PY = PY + y + 2 * (RW * cy + ty),
                PZ = PZ + z + 2 * (RW * cz + tz),
                RX = RW * child.RX + RX * child.RW + RY * child.RZ - RZ * child.RY,
                RY = RW * child.RY - RX * child.RZ + RY * child.RW + RZ * child.RX,
                RZ = RW * child.RZ + RX * child.RY - RY * child.RX + RZ * child.RW,
                RW = RW * child.RW - RX * child.RX - RY * child.RY - RZ * child.RZ,
                SX = SX * child.SX, SY = SY * child.SY, SZ = SZ * child.SZ,
            };
        }
    }
}
