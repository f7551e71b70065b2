// Stand-in for Unity's rendering commands (UnityEngine.Rendering: CommandBuffer, CameraEvent,
// CompareFunction, StencilOp): a command buffer records its commands as text; "running" it is
// reading them back, as a renderer is not rebuilt.
using System.Collections.Generic;

namespace UnityEngine.Rendering;

public enum CameraEvent { AfterHaloAndLensFlares }
public enum CompareFunction { Equal = 3, Always = 8 }
public enum StencilOp { Keep, Replace = 2 }

public sealed class CommandBuffer
{
    public string name = "";
    internal readonly List<string> Commands = new List<string>();

    public void Clear() { Commands.Clear(); }

    public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
    {
        Commands.Add("SetViewProjectionMatrices view [" + view + "] proj [" + proj + "]");
    }

    public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material)
    {
        Commands.Add("DrawMesh " + (mesh != null ? mesh.name : "null") + " with " + material);
    }

    public void DrawRenderer(Renderer renderer, Material material, int submeshIndex)
    {
        Commands.Add("DrawRenderer " + renderer.transform.Path + " (" + renderer.GetType().Name + ") submesh " + submeshIndex + " with " + material);
    }
}
