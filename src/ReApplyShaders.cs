using UnityEngine;

public static class ReApplyShaders
{
    /// <summary>
    /// Gives each renderer's materials under the object their shader found again by name, so that a bundle
    /// built elsewhere renders with the player's shaders.
    /// </summary>
    public static void Start(GameObject gameObject)
    {
        foreach (Renderer renderer in gameObject.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                Shader shader = material != null ? Shader.Find(material.shader.name) : null;
                if (shader != null)
                    material.shader = shader;
            }
        }
    }
}
