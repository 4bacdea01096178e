namespace WinterSaver {
    internal class Settings {
        public float DensityScale = 1f;
        // Longer than the quilt's 19 s cycle, so the quilt lifts into the loop at least once.
        public float SceneSeconds = 40f;
    }
}
