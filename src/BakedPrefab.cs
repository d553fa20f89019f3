// Plain data describing a baked prefab: parts, colliders, signs, doors, stands and cost.
using System.Collections.Generic;

namespace BelsaNix;

/// <summary>
/// Plain serializable holder. ToVector builds a new Vector3 on each call, so changing the result
/// leaves these fields untouched.
/// </summary>
[System.Serializable]
public class BakedV3
{
    public float x;
    public float y;
    public float z;

    public UnityEngine.Vector3 ToVector()
    {
        return new UnityEngine.Vector3(x, y, z);
    }
}

/// <summary>
/// The components go to the Quaternion constructor in x, y, z, w order, and nothing here normalizes
/// them.
/// </summary>
[System.Serializable]
public class BakedQ4
{
    public float x;
    public float y;
    public float z;
    public float w;

    public UnityEngine.Quaternion ToQuaternion()
    {
        return new UnityEngine.Quaternion(x, y, z, w);
    }
}

/// <summary>
/// Groups position, rotation and scale. Nothing here supplies a default when one of them is
/// missing.
/// </summary>
[System.Serializable]
public class BakedXform
{
    public BakedV3 position;
    public BakedQ4 rotation;
    public BakedV3 scale;
}

/// <summary>
/// Pairs an item name with an amount. BakedPrefab uses this type for both its cost and capturedCost
/// lists.
/// </summary>
[System.Serializable]
public class BakedItem
{
    public string item;
    public int amount;
}

/// <summary>
/// The mesh, materials, shadowCasting and layer are stored as strings, so whatever reads this data
/// has to resolve them to real assets and values.
/// </summary>
[System.Serializable]
public class BakedPart
{
    public string sourcePrefab;
    public string sourcePath;
    public string state;
    public string group;
    public string mesh;
    public List<string> materials;
    public string shadowCasting;
    public bool receiveShadows;
    public string layer;
    public BakedXform xform;
}

[System.Serializable]
public class BakedCollider
{
    public string sourcePrefab;
    public string sourcePath;
    public string group;
    /// <summary>
    /// The type string decides which shape fields below apply. The fields of other shapes are left
    /// at their defaults.
    /// </summary>
    public string type;
    public bool isTrigger;
    public string layer;
    public BakedV3 center;  // box/capsule
    public BakedV3 size;    // box
    public float radius;   // sphere/capsule
    public float height;   // capsule
    public int direction;  // capsule, 0=X 1=Y 2=Z
    public string mesh;    // mesh
    public bool convex;
    public BakedXform xform;
}

[System.Serializable]
public class BakedSign
{
    public string sourcePrefab;
    public string group;
    public bool active;
    public bool nameable;
    public string text;
    public int characterLimit;
    public BakedV3 widgetSize;
    public float fontSize;
    /// <summary>
    /// This is a plain list of floats, and its length is not checked here.
    /// </summary>
    public List<float> fontColor;
    public string alignment;
    public string font;
    public BakedXform xform;
    public BakedXform widgetXform;
}

[System.Serializable]
public class BakedDoor
{
    public string group;
    public string sourcePrefab;
    public BakedXform xform;
}

[System.Serializable]
public class BakedMarker
{
    public BakedV3 offset;
    public float scale;
}

[System.Serializable]
public class BakedIcon
{
    public float pitch;
    public float yaw;
    public int size;
}

[System.Serializable]
public class BakedWear
{
    public string materialType;
    public bool supports;
    public bool noRoofWear;
    public bool noSupportWear;
    public bool burnable;
    public bool snowDamageImmune;
    public bool ashDamageImmune;
    public bool ashDamageResist;
    public int minToolTier;
    public float hitNoise;
    public float destroyNoise;
    public bool triggerPrivateArea;
    public Dictionary<string, string> damages; // damage type name -> modifier name
}

/// <summary>
/// Root record that ties together every list above. It carries no behavior, so code that reads it
/// has to handle any list being null or empty.
/// </summary>
[System.Serializable]
public class BakedPrefab
{
    public int format;
    public string kind;
    public string name;
    public string front;
    public string origin;
    public float health;
    public bool noClipping;
    public bool blockedByFurniture;
    public BakedWear wearNTear;
    public string effectsFrom;
    public BakedMarker frontMarker;
    public BakedIcon icon;
    public float costFactor;
    public string costRule;
    /// <summary>
    /// The cost and capturedCost lists sit beside costFactor and costRule, but this class holds no
    /// logic that combines them.
    /// </summary>
    public List<BakedItem> cost;
    public List<BakedItem> capturedCost;
    public string sourceCapture;
    public string sourceTool;
    public string sourceDate;
    public string sourceGame;
    public List<BakedV3> snapPoints;
    public List<BakedPart> parts;
    public List<BakedCollider> colliders;
    public List<BakedSign> signMarkers;
    public List<BakedDoor> doors;
    /// <summary>
    /// Two separate kinds of stand: BakedStand carries a slot, an attach transform and reject
    /// types, while BakedArmorStand carries only a pose number.
    /// </summary>
    public List<BakedStand> stands;
    public List<BakedArmorStand> armorStands;
    public List<BakedSource> sources;
}

/// <summary>
/// Descriptive record for one source. Its prefabs hold names as strings, and nothing in this data
/// links them to parts or colliders.
/// </summary>
[System.Serializable]
public class BakedSource
{
    public string guid;
    public string name;
    public string version;
    public string author;
    public string thunderstore;
    public string page;
    public string permission;
    public string found;
    public List<string> prefabs;
}

[System.Serializable]
public class BakedArmorStand
{
    public string sourcePrefab;
    public int pose;
    public BakedXform xform;
}

/// <summary>
/// Holds two transforms, one for the stand itself and one for its attach point. rejectTypes is a
/// plain list of strings.
/// </summary>
[System.Serializable]
public class BakedStand
{
    public string sourcePrefab;
    public string slot;
    public string group;
    public BakedXform xform;
    public BakedXform attachXform;
    public List<string> rejectTypes;
}
