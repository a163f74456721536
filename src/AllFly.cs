namespace EnhancedBots
{
    // The flight mode is not a character property: it is every living fighter,
    // at least two of them, able to fly at once. Checked once per frame.
    internal static class AllFly
    {
        public static bool On
        {
            get
            {
                // Cached per frame, so the fighter scan runs at most once however often this is
                // read.
                if (UnityEngine.Time.frameCount == frame) return on;
                frame = UnityEngine.Time.frameCount;
                int n = 0;
                on = true;
                foreach (Fighter o in World.Fighters)
                {
                    if (!o.Alive) continue;
                    n++;
                    // A fighter with no controller also turns the mode off.
                    if (o.C == null || !o.C.canFly) { on = false; break; }
                }
                // Fewer than two living fighters never counts as all flying.
                if (n < 2) on = false;
                return on;
            }
        }
        static int frame = -1;
        static bool on;
    }
}
