// Stand-in for the host game's character data: the character selector, its morph banks, morphs
// with their formulas, bones, auto colliders and the preset manager. Plain data: a morph's value
// changes nothing else here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public enum DAZMorphFormulaTargetType
{
    BoneCenterX,
    BoneCenterY,
    BoneCenterZ
}

public class DAZMorphFormula
{
    public DAZMorphFormulaTargetType targetType;
    public string target;
    public float multiplier;
}

public class DAZMorph
{
    public string uid;
    public float morphValue;
    public bool active;
    public bool hasBoneModificationFormulas;
    public List<DAZMorphFormula> formulas = new List<DAZMorphFormula>();
}

public class DAZMorphBank : MonoBehaviour
{
    public List<DAZMorph> morphs = new List<DAZMorph>();

    public DAZMorph GetMorphByUid(string uid) => morphs.FirstOrDefault(m => m.uid == uid);
}

public class GenerateDAZMorphsControlUI
{
    public DAZMorphBank morphBank;

    public List<DAZMorph> GetMorphs() => morphBank?.morphs.ToList() ?? new List<DAZMorph>();
}

public class DAZBone : MonoBehaviour
{
    public string id;
    public Vector3 importWorldPosition;
}

public class DAZBones : MonoBehaviour
{
    public DAZBone[] dazBones = new DAZBone[0];
}

public class DAZCharacterSelector : MonoBehaviour
{
    public enum Gender
    {
        None,
        Female
    }

    /// <summary>
    /// Only None and Female exist in this stub; the host's Gender enum also has Male, so the
    /// numeric value behind Female differs from the host's.
    /// </summary>
    public Gender gender;
    public DAZMorphBank morphBank1;
    public DAZMorphBank femaleMorphBank1;
    public GenerateDAZMorphsControlUI morphsControlUI = new GenerateDAZMorphsControlUI();
    public DAZBones rootBones;
}

public class AutoCollider : MonoBehaviour
{
    public Collider hardCollider;
}

namespace MeshVR
{
    public class PresetManager : MonoBehaviour
    {
        public UnityEvent postLoadEvent = new UnityEvent();
    }
}
