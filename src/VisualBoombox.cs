/*
 * Restyles a boombox item. Apply recolors two of its materials from config colors. When a back.jpg
 * image exists, it also starts a coroutine that places the image on a quad attached to the
 * boombox. The image is loaded once and kept in a shared texture for every later boombox, and a
 * rejected image sets a flag that stops further attempts. The quad's name shows whether a boombox
 * already has its picture.
 */
using System.Collections;
using System.IO;
using BoomboxController.Audio;
using BoomboxController.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace BoomboxController;

public static class VisualBoombox
{
    private const string QuadName = "QuadBoombox";
    private static Texture2D _texture;
    /// <summary>
    /// Set after a failed load or an image of the wrong shape, and never cleared here.
    /// </summary>
    private static bool _textureRejected;

    public static void Apply(BoomboxItem boombox)
    {
        MeshRenderer renderer = boombox.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            Material[] materials = renderer.materials;
            // Index 3 gets the body color and index 1 the detail color. Each is skipped if the
            // material is missing or the config string does not parse as an HTML color.
            if (materials.Length > 3 && ColorUtility.TryParseHtmlString(Plugin.config.bodyColor.Value, out Color bodyColor))
            {
                materials[3].color = bodyColor;
            }

            if (materials.Length > 1 &&
                ColorUtility.TryParseHtmlString(Plugin.config.detailColor.Value, out Color detailColor))
            {
                materials[1].color = detailColor;
            }
        }

        string backgroundPath = Path.Combine(ModPaths.LegacyRootDir, "back.jpg");
        // Skipping when the quad already exists keeps repeated Apply calls from stacking pictures.
        if (_textureRejected || !File.Exists(backgroundPath) ||
            boombox.transform.Find(QuadName) != null)
        {
            return;
        }

        MainThreadDispatcher.StartRoutine(ApplyBackground(backgroundPath, boombox));
    }

    private static IEnumerator ApplyBackground(string path, BoomboxItem boombox)
    {
        // Only the first boombox to reach this point loads the file; later ones reuse the stored
        // texture.
        if (_texture == null)
        {
            using UnityWebRequest request = UnityWebRequestTexture.GetTexture(AudioManager.ToFileUri(path));
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                ModLog.Warn("back.jpg could not be loaded: " + request.error);
                _textureRejected = true;
                yield break;
            }

            Texture2D loaded = DownloadHandlerTexture.GetContent(request);
            if (loaded == null)
            {
                // A null texture returns without setting the rejected flag, so the next Apply
                // tries again.
                yield break;
            }

            // The image must be more than 500 px wide and wider than it is tall: 800x400 passes,
            // while 500x200 and 600x600 are rejected.
            if (loaded.width <= 500 || loaded.width <= loaded.height)
            {
                ModLog.Warn("back.jpg must be wider than it is tall and more than 500 px wide.");
                Object.Destroy(loaded);
                _textureRejected = true;
                yield break;
            }

            _texture = loaded;
        }

        // Checked again after the load because, during the wait, the boombox may have been
        // destroyed or another coroutine may have added a quad.
        if (boombox == null || boombox.transform.Find(QuadName) != null)
        {
            yield break;
        }

        try
        {
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = QuadName;
            quad.transform.localScale = new Vector3(0.8f, 0.38f, 0.001f);
            quad.transform.rotation = boombox.transform.rotation * Quaternion.Euler(0f, -90f, 0f);
            Vector3 center = boombox.transform.position;
            // Assigning transform.parent keeps the world pose. The rotation and offset above turn
            // with the boombox, and the scale is a world-space size taken at this moment.
            quad.transform.position = center + boombox.transform.rotation * new Vector3(-0.179f, 0f, 0f);
            quad.transform.parent = boombox.transform;

            // A quad primitive comes with a mesh collider.
            Collider collider = quad.GetComponent<Collider>();
            if (collider != null)
            {
                // Disabled so the picture does not block collisions or raycasts.
                collider.enabled = false;
            }

            Shader litShader = Shader.Find("HDRP/Lit");
            MeshRenderer quadRenderer = quad.GetComponent<MeshRenderer>();
            // Without the HDRP Lit shader, the quad keeps its default material and shows no
            // picture.
            if (litShader != null && quadRenderer != null)
            {
                quadRenderer.material = new Material(litShader);
                quadRenderer.material.mainTexture = _texture;
            }
        }
        catch (System.Exception ex)
        {
            ModLog.Warn("Could not create the boombox picture: " + ex.Message);
        }
    }
}
