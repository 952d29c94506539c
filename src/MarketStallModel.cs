/*
 * Replaces a prefab's visible mesh and colliders with a market stall assembled from scaled Unity
 * primitives, and adds a separate sign decoration for the merchant variant. Build picks a base
 * material from the supplied wood or the prefab's first renderer, hides the existing renderers,
 * destroys the existing colliders, then parents a stall root holding many primitive parts whose
 * own colliders Shape strips. Two box colliders on their own child become the stall's hitboxes,
 * kept on the layer of the prefab's first original collider. Plain reads the static fallbackShader
 * that Build sets, so the fallback is null until Build has run.
 */
using System.Linq;
using UnityEngine;

namespace ValheimMarket
{
    internal static class MarketStallModel
    {
        /// <summary>
        /// Last-resort shader for Plain when neither Standard nor Diffuse is found; each Build call
        /// overwrites it from the chosen wood material, or with null if no material was found.
        /// </summary>
        private static Shader fallbackShader;

        internal static void Build(GameObject prefab, Material gameWood)
        {
            // The supplied game wood wins; otherwise the shared material of the prefab's first
            // renderer, including inactive children, is used; with neither, wood is null and Wood
            // falls back to plain colored materials.
            var firstRenderer = prefab.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault();
            var wood = gameWood != null ? gameWood : firstRenderer == null ? null : firstRenderer.sharedMaterial;
            fallbackShader = wood == null ? null : wood.shader;
            // The hitbox layer has to be read here, before the loop below destroys every collider
            // it could come from.
            var sourceCollider = prefab.GetComponentsInChildren<Collider>(true).FirstOrDefault();
            var hitboxLayer = sourceCollider == null ? prefab.layer : sourceCollider.gameObject.layer;
            // Original renderers are only disabled, so their objects stay in the prefab while the
            // new stall draws in their place.
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) renderer.enabled = false;
            // DestroyImmediate removes the colliders now, so the only colliders left are the two
            // hitboxes added at the end.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            // Both timber shades are copies of the wood material, so tinting them leaves the
            // shared game material unchanged.
            var timber = Wood(wood, new Color(0.49f, 0.34f, 0.22f));
            var darkTimber = Wood(wood, new Color(0.32f, 0.22f, 0.15f));
            var canvas = Plain("Stall canvas", new Color(0.66f, 0.48f, 0.29f));
            var redCloth = Plain("Stall red canvas", new Color(0.42f, 0.18f, 0.15f));
            var rope = Plain("Stall rope", new Color(0.65f, 0.55f, 0.37f));
            var produce = Plain("Stall produce", new Color(0.29f, 0.37f, 0.17f));
            var apple = Plain("Stall apples", new Color(0.55f, 0.19f, 0.12f));
            var pottery = Plain("Stall pottery", new Color(0.40f, 0.23f, 0.16f));
            var linen = Plain("Stall linen", new Color(0.61f, 0.54f, 0.40f));

            var stall = new GameObject("Timber and canvas market stall").transform;
            stall.SetParent(prefab.transform, false);
            // Shape copies the parent's layer onto every part, so this line sets the layer of the
            // whole stall.
            stall.gameObject.layer = prefab.layer;

            // Posts sit at x = ±1.55. Each center is half its height (1.23 for 2.46, 1.46 for
            // 2.92), so both stand on y = 0, and the taller back posts tilt the roof.
            foreach (var x in new[] { -1.55f, 1.55f })
            {
                Block(stall, "Front timber post", new Vector3(x, 1.23f, -0.78f), new Vector3(0.20f, 2.46f, 0.20f), timber);
                Block(stall, "Back timber post", new Vector3(x, 1.46f, 0.78f), new Vector3(0.20f, 2.92f, 0.20f), timber);
                // Lash takes z before y, so these calls wrap the posts at z = -0.78 or 0.78 and
                // heights 0.68, 2.28 and 2.67.
                Lash(stall, x, -0.78f, 0.68f, rope);
                Lash(stall, x, -0.78f, 2.28f, rope);
                Lash(stall, x, 0.78f, 2.67f, rope);
            }
            Beam(stall, "Front awning beam", new Vector3(-1.72f, 2.39f, -0.80f), new Vector3(1.72f, 2.39f, -0.80f), 0.14f, 0.14f, darkTimber);
            Beam(stall, "Back awning beam", new Vector3(-1.70f, 2.96f, 0.78f), new Vector3(1.70f, 2.96f, 0.78f), 0.14f, 0.14f, darkTimber);
            foreach (var x in new[] { -1.55f, 1.55f })
            {
                Beam(stall, "Awning side rail", new Vector3(x, 2.40f, -0.82f), new Vector3(x, 2.96f, 0.80f), 0.11f, 0.11f, timber);
                // The offset moves the brace's top toward the center on either side: x = 1.55 ends
                // at 1.03, and x = -1.55 ends at -1.03.
                Beam(stall, "Front diagonal brace", new Vector3(x, 1.45f, -0.78f), new Vector3(x - Mathf.Sign(x) * 0.52f, 2.34f, -0.78f), 0.11f, 0.11f, darkTimber);
            }

            // The ochre slab runs from z -0.36, y 2.55 up to z 0.92, y 3.02, and the red band
            // continues it down to the front edge.
            Canopy(stall, "Ochre canvas roof", -0.36f, 0.92f, 2.55f, 3.02f, canvas);
            Canopy(stall, "Red canvas roof band", -0.97f, -0.36f, 2.39f, 2.55f, redCloth);
            // Seven flaps split 3.56 units starting at -1.78. Each is 3.56 / 7 = 0.50857145 wide,
            // so the last one ends at 1.78.
            for (var index = 0; index < 7; index++) Flap(stall, -1.78f + index * 3.56f / 7f, 0.50857145f, redCloth);
            Beam(stall, "Canvas front hem", new Vector3(-1.77f, 2.38f, -0.97f), new Vector3(1.77f, 2.38f, -0.97f), 0.025f, 0.025f, rope);
            Beam(stall, "Roof stitched seam", new Vector3(0.15f, 2.55f, -0.35f), new Vector3(0.15f, 3.02f, 0.92f), 0.014f, 0.014f, rope);

            Block(stall, "Rear canvas wall", new Vector3(0f, 1.85f, 0.84f), new Vector3(3.12f, 1.86f, 0.055f), canvas);
            Block(stall, "Right canvas side", new Vector3(1.61f, 1.81f, 0.17f), new Vector3(0.055f, 1.75f, 1.20f), canvas);

            Block(stall, "Counter top", new Vector3(0f, 0.99f, -0.52f), new Vector3(3.05f, 0.13f, 0.88f), timber);
            // Eight planks 0.377 apart run from -1.32 to -1.32 + 7 × 0.377 ≈ 1.32; indices 0, 3
            // and 6 use the darker timber.
            for (var index = 0; index < 8; index++) Block(stall, "Counter front plank", new Vector3(-1.32f + index * 0.377f, 0.52f, -0.92f), new Vector3(0.35f, 0.72f, 0.09f), index % 3 == 0 ? darkTimber : timber);
            Beam(stall, "Counter bottom rail", new Vector3(-1.49f, 0.17f, -0.97f), new Vector3(1.49f, 0.17f, -0.97f), 0.10f, 0.12f, darkTimber);
            foreach (var x in new[] { -1.34f, 1.34f }) Beam(stall, "Counter diagonal", new Vector3(x, 0.17f, -0.98f), new Vector3(x - Mathf.Sign(x) * 0.56f, 0.89f, -0.98f), 0.09f, 0.09f, darkTimber);

            for (var row = 0; row < 2; row++)
            {
                // Two shelves, at heights 1.42 and 1.86.
                var height = 1.42f + row * 0.44f;
                Block(stall, "Merchant shelf", new Vector3(0.83f, height, 0.44f), new Vector3(1.35f, 0.095f, 0.61f), timber);
            }
            Block(stall, "Shelf divider", new Vector3(0.12f, 1.58f, 0.43f), new Vector3(0.11f, 1.28f, 0.68f), darkTimber);
            Crate(stall, new Vector3(-1.08f, 1.13f, -0.49f), 0.52f, timber, darkTimber);
            // Odd-numbered apples sit 0.035 higher and 0.10 further back, so the five stagger
            // instead of forming a straight line.
            for (var index = 0; index < 5; index++) Round(stall, "Apple", new Vector3(-1.26f + index * 0.105f, 1.25f + (index % 2) * 0.035f, -0.49f + (index % 2) * 0.10f), new Vector3(0.12f, 0.12f, 0.12f), apple);
            Round(stall, "Cabbage", new Vector3(-0.35f, 1.16f, -0.44f), new Vector3(0.29f, 0.24f, 0.29f), produce);
            Round(stall, "Cabbage", new Vector3(-0.02f, 1.14f, -0.50f), new Vector3(0.25f, 0.22f, 0.25f), produce);
            Pot(stall, new Vector3(0.63f, 1.09f, -0.50f), pottery);
            // Three cloths stack 0.08 apart, and the middle one is red.
            for (var index = 0; index < 3; index++) Block(stall, "Folded trade cloth", new Vector3(1.15f, 1.12f + index * 0.08f, -0.51f), new Vector3(0.57f, 0.07f, 0.37f), index == 1 ? redCloth : linen);
            Crate(stall, new Vector3(1.09f, 1.55f, 0.40f), 0.40f, timber, darkTimber);
            Round(stall, "Sack of goods", new Vector3(0.52f, 1.58f, 0.42f), new Vector3(0.25f, 0.30f, 0.23f), linen);
            Pot(stall, new Vector3(0.67f, 1.94f, 0.40f), pottery);
            Round(stall, "Sack of goods", new Vector3(1.10f, 2.01f, 0.42f), new Vector3(0.25f, 0.28f, 0.23f), linen);

            // The hitboxes sit on their own child so they stay apart from the visual parts, which
            // carry no colliders.
            var hitbox = new GameObject("Market stall interaction hitboxes") { layer = hitboxLayer };
            hitbox.transform.SetParent(prefab.transform, false);
            // Two thin colliders cover the counter front and the rear wall instead of one solid
            // volume; they share one GameObject.
            var front = hitbox.AddComponent<BoxCollider>();
            front.center = new Vector3(0f, 1.13f, -0.76f);
            front.size = new Vector3(3.30f, 2.26f, 0.45f);
            var rear = hitbox.AddComponent<BoxCollider>();
            rear.center = new Vector3(0f, 1.02f, 0.80f);
            rear.size = new Vector3(3.24f, 2.04f, 0.22f);
        }

        /// <summary>
        /// Adds only the sign parts. It leaves the prefab's renderers and colliders alone, and it
        /// uses fallbackShader from the last Build if Standard and Diffuse are missing.
        /// </summary>
        internal static void BuildNpc(GameObject prefab)
        {
            var sign = Plain("Merchant sign cloth", new Color(0.16f, 0.27f, 0.31f));
            var gold = Plain("Edda's gold trim", new Color(0.76f, 0.53f, 0.22f));
            var decor = new GameObject("Merchant sign").transform;
            decor.SetParent(prefab.transform, false);
            Block(decor, "Indigo stall sign", new Vector3(0f, 2.31f, -1.02f), new Vector3(1.32f, 0.21f, 0.055f), sign);
            foreach (var x in new[] { -0.49f, 0.49f }) Round(decor, "Gold stud", new Vector3(x, 2.31f, -1.06f), new Vector3(0.07f, 0.07f, 0.035f), gold);
            Round(decor, "Merchant emblem", new Vector3(0f, 2.31f, -1.065f), new Vector3(0.17f, 0.17f, 0.035f), gold);
        }

        private static Material Wood(Material source, Color tint)
        {
            // With no source material the tint goes onto a plain material named "Stall timber".
            if (source == null) return Plain("Stall timber", tint);
            var material = new Material(source) { name = "Market stall timber" };
            // The tint applies only if the copied shader has a _Color property; otherwise the copy
            // keeps the source's color.
            if (material.HasProperty("_Color")) material.color = tint;
            return material;
        }

        private static Material Plain(string name, Color color)
        {
            // Tries Standard, then Diffuse, then the shader Build took from the wood material.
            var shader = Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? fallbackShader;
            var material = new Material(shader) { name = name };
            material.color = color;
            // Glossiness is set only when the shader exposes it, which keeps surfaces close to
            // matte.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.04f);
            return material;
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes the position and scale local to the stall
        /// or sign root. The primitive's collider is destroyed at once so it never adds to the
        /// hitboxes.
        /// </summary>
        private static Transform Shape(Transform parent, PrimitiveType shape, string name, Vector3 position,
                                       Vector3 scale, Material material)
        {
            var part = GameObject.CreatePrimitive(shape);
            part.name = name;
            part.layer = parent.gameObject.layer;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
            Object.DestroyImmediate(part.GetComponent<Collider>());
            return part.transform;
        }

        private static void Block(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            Shape(parent, PrimitiveType.Cube, name, position, scale, material);
        }

        private static void Round(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            Shape(parent, PrimitiveType.Sphere, name, position, scale, material);
        }

        private static void Beam(Transform parent, string name, Vector3 from, Vector3 to, float width, float depth,
                                 Material material)
        {
            // The cube is centered at the midpoint, stretched to the segment's length and turned
            // so its local up lies along the segment. For the front awning beam, (-1.72, 2.39,
            // -0.80) to (1.72, 2.39, -0.80) gives center (0, 2.39, -0.80), length 3.44, rotated to
            // lie along x.
            var part = Shape(parent, PrimitiveType.Cube, name, (from + to) * 0.5f,
                             new Vector3(width, Vector3.Distance(from, to), depth), material);
            part.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
        }

        private static void Lash(Transform parent, float x, float z, float y, Material rope)
        {
            // Two rounds 0.045 apart, each made of four thin bars forming a square 0.22 across
            // around the post.
            for (var round = 0; round < 2; round++)
            {
                var height = y + round * 0.045f;
                Block(parent, "Rope lashing", new Vector3(x, height, z - 0.11f), new Vector3(0.27f, 0.025f, 0.025f), rope);
                Block(parent, "Rope lashing", new Vector3(x, height, z + 0.11f), new Vector3(0.27f, 0.025f, 0.025f), rope);
                Block(parent, "Rope lashing", new Vector3(x - 0.11f, height, z), new Vector3(0.025f, 0.025f, 0.27f), rope);
                Block(parent, "Rope lashing", new Vector3(x + 0.11f, height, z), new Vector3(0.025f, 0.025f, 0.27f), rope);
            }
        }

        private static void Canopy(Transform parent, string name, float frontZ, float backZ, float frontY,
                                   float backY, Material material)
        {
            // A 3.58-wide, 0.045-thick Beam from the front edge to the back edge, which slopes
            // with the height difference.
            Beam(parent, name, new Vector3(0f, frontY, frontZ), new Vector3(0f, backY, backZ), 3.58f, 0.045f, material);
        }

        private static void Flap(Transform parent, float x, float width, Material material)
        {
            // x is the flap's left edge. Both parts are centered at x + width / 2 and made 0.018
            // narrower, leaving a small gap between flaps; the flattened sphere gives a rounded
            // lower edge.
            Block(parent, "Canvas valance", new Vector3(x + width * 0.5f, 2.27f, -0.99f), new Vector3(width - 0.018f, 0.24f, 0.04f), material);
            Round(parent, "Valance scallop", new Vector3(x + width * 0.5f, 2.15f, -0.99f), new Vector3(width - 0.018f, 0.10f, 0.04f), material);
        }

        private static void Crate(Transform parent, Vector3 at, float size, Material timber, Material dark)
        {
            // For size 0.52 the base is 0.364 deep, the sides sit at ±0.244 on x and the slats at
            // ±0.166 on z.
            Block(parent, "Produce crate base", at, new Vector3(size, 0.05f, size * 0.70f), dark);
            foreach (var side in new[] { -1f, 1f })
                Block(parent, "Produce crate side", at + new Vector3(side * size * 0.47f, 0.09f, 0f), new Vector3(0.045f, 0.20f, size * 0.70f), timber);
            foreach (var end in new[] { -1f, 1f })
                Block(parent, "Produce crate slat", at + new Vector3(0f, 0.09f, end * size * 0.32f), new Vector3(size, 0.18f, 0.045f), timber);
        }

        private static void Pot(Transform parent, Vector3 at, Material pottery)
        {
            // Body and rim are placed 0.11 and 0.23 above the given point.
            Shape(parent, PrimitiveType.Cylinder, "Clay pot", at + Vector3.up * 0.11f, new Vector3(0.22f, 0.20f, 0.22f), pottery);
            Shape(parent, PrimitiveType.Cylinder, "Clay pot rim", at + Vector3.up * 0.23f, new Vector3(0.16f, 0.035f, 0.16f), pottery);
        }
    }
}
