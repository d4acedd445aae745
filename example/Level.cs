using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace QuestDayNight.Example;

/// <summary>
/// The game's part: a small level (ground, a roof to step under, loose crates, the level's own sky
/// dome, fog and a dim ambient light) and the player spawned in it.
/// </summary>
public static class Level
{
    /// <summary>The roof covers x 5..11, z -3..3, its underside 3 m up.</summary>
    public static readonly Vector3 UnderRoof = new(8f, 0f, 0f);

    /// <summary>Loads the level afresh, spawns the player at the origin and tells the mods.</summary>
    public static void Load()
    {
        // Destroys every root object not marked by DontDestroyOnLoad, including the previous rig
        // and crates, so calling Load again rebuilds the level instead of adding a second copy.
        SceneManager.LoadScene("Sandbox");
        // The ground is 1 m thick and centred half a metre down, so its top face lies at y 0,
        // where the rig's feet stand.
        Box("Ground", new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400), solid: true);
        // Centred at y 3.2 and 0.4 m thick, so its underside is at 3.0 and its top at 3.4. Being 6
        // m wide around x 8, z 0, it spans x 5..11 and z -3..3, the span UnderRoof points into.
        Box("Roof", new Vector3(8, 3.2f, 0), new Vector3(6, 0.4f, 6), solid: true);
        // Crates are unit cubes centred 0.5 m up, so they rest on the ground's top face.
        Crate("Crate 1", new Vector3(6, 0.5f, 8), kinematic: false);
        Crate("Crate 2", new Vector3(-7, 0.5f, 4), kinematic: false);
        Crate("Crate 3", new Vector3(3, 0.5f, -9), kinematic: false);
        // Forces and collisions do not move a kinematic body, so this crate stays where it is
        // placed.
        Crate("Crate 4 (kinematic)", new Vector3(-4, 0.5f, -6), kinematic: true);
        // Not solid, so it gets no collider; its faces lie 500 m out from the origin.
        GameObject dome = Box("SkyDome", Vector3.zero, new Vector3(1000, 1000, 1000), solid: false);
        // Replaces the material Box gave it with one in render queue 1000, Unity's background
        // queue, which is drawn before the level's geometry at 2000.
        dome.GetComponent<MeshRenderer>()!.sharedMaterial = Paint("Sky", 1000);
        RenderSettings.fog = true;
        // Coefficient 0 of each colour channel is the probe's constant term. Setting 0.08 in red,
        // green and blue gives the same dim grey ambient light from every direction.
        var ambient = new SphericalHarmonicsL2();
        for (int c = 0; c < 3; c++) ambient[c, 0] = 0.08f;
        RenderSettings.ambientProbe = ambient;
        SpawnPlayer();
        Hooking.LevelLoaded(new LevelInfo());
    }

    /// <summary>
    /// Builds the rig as a RigManager root at the origin holding physics bodies, a camera head, a
    /// skinned avatar, two hands and a holster, plus a separate UI rig root. The parts are stored
    /// in Player's static fields only at the end.
    /// </summary>
    private static void SpawnPlayer()
    {
        var rig = new GameObject("[RigManager (Blank)]").AddComponent<RigManager>();
        var physics = Child(rig.gameObject, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
        // Three 20 kg bodies at pelvis, chest and skull height, each with a 0.3 m box collider.
        foreach (var (part, y) in new[] { ("Pelvis", 1.0f), ("Chest", 1.35f), ("Skull", 1.7f) })
        {
            GameObject body = Child(physics.gameObject, part, new Vector3(0, y, 0));
            body.layer = 8;
            body.AddComponent<Rigidbody>().mass = 20f;
            body.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        }
        // Same height as the skull body; the MainCamera tag is what Unity's Camera.main looks for.
        GameObject head = Child(rig.gameObject, "Head", new Vector3(0, 1.7f, 0));
        Camera camera = head.AddComponent<Camera>();
        camera.nearClipPlane = 0.01f;
        head.tag = "MainCamera";

        var avatar = Child(rig.gameObject, "Avatar", Vector3.zero).AddComponent<Avatar>();
        // The bones sit at the heights of the physics bodies (1.0, 1.35, 1.7), and the hips serve
        // as the root bone.
        var bones = new[] { Child(avatar.gameObject, "Hips", new Vector3(0, 1f, 0)).transform,
            Child(avatar.gameObject, "Spine", new Vector3(0, 1.35f, 0)).transform,
            Child(avatar.gameObject, "HeadBone", new Vector3(0, 1.7f, 0)).transform };
        SkinnedMeshRenderer skin = Child(avatar.gameObject, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        // Centred 1.2 m up and 1.4 m tall, so the body mesh spans y 0.5 to 1.9.
        skin.sharedMesh = Cube(new Vector3(0, 1.2f, 0), new Vector3(0.4f, 1.4f, 0.25f));
        skin.bones = bones;
        skin.rootBone = bones[0];
        skin.sharedMaterial = Paint("Skin", 2000);

        var left = Child(rig.gameObject, "Hand (left)", new Vector3(-0.3f, 1.1f, 0.2f)).AddComponent<Hand>();
        var right = Child(rig.gameObject, "Hand (right)", new Vector3(0.3f, 1.1f, 0.2f)).AddComponent<Hand>();
        // Item returns the item's Body child, not its entity root, so the hand holds the mesh
        // object. The pistol sits 0.15 m ahead of the hand along z.
        right.m_CurrentAttachedGO = Item("Pistol", new Vector3(0.3f, 1.1f, 0.35f));
        var slot = Child(rig.gameObject, "Holster", new Vector3(0.2f, 0.9f, -0.1f)).AddComponent<InventorySlotReceiver>();
        // The knife is placed at the holster's own position, and the slot holds the MeshRenderer
        // of the knife's body.
        slot._slottedWeapon = Item("Knife", new Vector3(0.2f, 0.9f, -0.1f)).GetComponent<MeshRenderer>();

        // A root of its own outside the RigManager, so it is not among the rig's children.
        var ui = new GameObject("[UIRig]").AddComponent<UIRig>();
        ui.popUpMenu = Child(ui.gameObject, "PopUpMenu", Vector3.zero).AddComponent<PopUpMenuView>();

        rig.physicsRig = physics;
        rig.avatar = avatar;
        Player.RigManager = rig;
        Player.Head = head.transform;
        Player.UIRig = ui;
        Player.LeftHand = left;
        Player.RightHand = right;
    }

    /// <summary>A carried item: its entity at the root, and below it the solid mesh with its
    /// collider, which is returned.</summary>
    private static GameObject Item(string name, Vector3 at)
    {
        var entity = new GameObject(name).AddComponent<MarrowEntity>();
        entity.transform.position = at;
        // The entity root and its Body child are both placed at the same world point, so the
        // body's local position comes out as zero. The mesh, centred on the body's origin, is
        // therefore centred there too; mesh and collider share the 5 × 12 × 20 cm size.
        GameObject body = Child(entity.gameObject, "Body", at);
        body.AddComponent<MeshFilter>().sharedMesh = Cube(Vector3.zero, new Vector3(0.05f, 0.12f, 0.2f));
        body.AddComponent<MeshRenderer>().sharedMaterial = Paint(name, 2000);
        body.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.12f, 0.2f);
        return body;
    }

    private static void Crate(string name, Vector3 at, bool kinematic)
    {
        // A solid unit box with a 10 kg body; Box supplies the mesh, the material and the
        // collider.
        Rigidbody body = Box(name, at, Vector3.one, solid: true).AddComponent<Rigidbody>();
        body.mass = 10f;
        body.isKinematic = kinematic;
    }

    /// <summary>
    /// The mesh is built around the object's own origin, so its world centre is the given position.
    /// The collider, added only when solid, has the same size as the mesh. Each box gets its own
    /// material, named after the box, in queue 2000.
    /// </summary>
    private static GameObject Box(string name, Vector3 at, Vector3 size, bool solid)
    {
        var box = new GameObject(name);
        box.transform.position = at;
        box.AddComponent<MeshFilter>().sharedMesh = Cube(Vector3.zero, size);
        box.AddComponent<MeshRenderer>().sharedMaterial = Paint(name, 2000);
        if (solid) box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var child = new GameObject(name);
        // Passing false leaves the child's local values untouched. The next line then sets the
        // world position, which the position setter converts into the parent's space. Example:
        // Hips at (0, 1, 0) under an Avatar at the origin gets local (0, 1, 0), while an item's
        // Body placed at the entity's own position gets local zero.
        child.transform.SetParent(parent.transform, false);
        child.transform.position = at;
        return child;
    }

    /// <summary>
    /// Makes a new material on every call, using the Universal Render Pipeline's Lit shader looked
    /// up by name; callers pass 2000 for ordinary geometry.
    /// </summary>
    private static Material Paint(string name, int queue) =>
        new(Shader.Find("Universal Render Pipeline/Lit")) { name = name, renderQueue = queue };

    /// <summary>A box of 24 vertices, four a face.</summary>
    private static Mesh Cube(Vector3 centre, Vector3 size)
    {
        // Each face has its own four corners and no vertex is shared between faces, so six faces
        // give 24 vertices and 36 triangle indices.
        var vertices = new Vector3[24];
        var triangles = new int[36];
        for (int face = 0; face < 6; face++)
        {
            // Faces come in pairs per axis: 0 and 1 are -x and +x, 2 and 3 are -y and +y, 4 and 5
            // are -z and +z.
            int axis = face / 2;
            float side = face % 2 == 0 ? -0.5f : 0.5f;
            for (int corner = 0; corner < 4; corner++)
            {
                // Corners 0, 1, 2 and 3 walk the square as (-,-), (+,-), (+,+), (-,+). Example:
                // face 1, corner 2 gives p = (0.5, 0.5, 0.5), the +x +y +z corner, which Scale
                // then stretches to the box size.
                float u = corner is 1 or 2 ? 0.5f : -0.5f, v = corner >= 2 ? 0.5f : -0.5f;
                var p = axis == 0 ? new Vector3(side, u, v) : axis == 1 ? new Vector3(u, side, v) : new Vector3(u, v, side);
                vertices[face * 4 + corner] = centre + Vector3.Scale(p, size);
            }
            // Two triangles per face, 0-1-2 and 0-2-3, sharing the diagonal from corner 0 to
            // corner 2.
            int[] quad = { 0, 1, 2, 0, 2, 3 };
            for (int k = 0; k < 6; k++) triangles[face * 6 + k] = face * 4 + quad[k];
        }
        var mesh = new Mesh { name = "Cube" };
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        return mesh;
    }
}
