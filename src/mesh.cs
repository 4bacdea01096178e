/*
 * Plain data holder: three uint fields, int Verts and float Norm.
 */
namespace WinterSaver {
    internal class Mesh {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
