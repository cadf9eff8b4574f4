// Stand-in for the host game: the scene controller, atoms, the plugin base class and its dynamic
// UI controls. A plain stand-in that lets the plugin run, not a rebuild of the game: only what the
// plugin calls, plus the few calls the host's own part (building a scene, answering a dialog) needs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class SuperController : MonoBehaviour
{
    public delegate void OnSceneLoaded();

    private static SuperController current;
    private static readonly object logSync = new object();
    private static readonly List<string> messages = new List<string>();
    private static readonly List<string> errors = new List<string>();

    private readonly List<Atom> atoms = new List<Atom>();

    public OnSceneLoaded onSceneSavedHandlers;
    public string LoadedSceneName;

    /// <summary>
    /// The path the user gives in the next file dialog; null answers nothing, as when the user
    /// cancels, and no callback runs.
    /// </summary>
    public string DialogAnswer;

    public uFileBrowser.FileBrowser fileBrowserUI = new uFileBrowser.FileBrowser();

    public static SuperController singleton => current ?? NewScene();

    /// <summary>
    /// Starts an empty scene with a new controller; the old one and its atoms are destroyed.
    /// </summary>
    public static SuperController NewScene()
    {
        if (current != null)
        {
            foreach (var atom in current.atoms.ToArray())
            {
                current.RemoveAtom(atom);
            }

            Destroy(current.gameObject);
        }

        current = new GameObject(nameof(SuperController)).AddComponent<SuperController>();
        current.fileBrowserUI.owner = current;
        lock (logSync)
        {
            messages.Clear();
            errors.Clear();
        }

        return current;
    }

    public static IList<string> Messages
    {
        get
        {
            lock (logSync)
            {
                return messages.ToList();
            }
        }
    }

    public static IList<string> Errors
    {
        get
        {
            lock (logSync)
            {
                return errors.ToList();
            }
        }
    }

    public static void LogMessage(string message)
    {
        lock (logSync)
        {
            messages.Add(message);
            Console.WriteLine(message);
        }
    }

    public static void LogError(string message)
    {
        lock (logSync)
        {
            errors.Add(message);
            Console.WriteLine("!> " + message);
        }
    }

    /// <summary>
    /// Adds an atom of the given type to the scene, with its main controller.
    /// </summary>
    public Atom CreateAtom(string type, string uid)
    {
        var atom = new GameObject(uid).AddComponent<Atom>();
        atom.type = type;
        atom.uid = uid;
        var control = new GameObject(uid + "Control");
        control.transform.SetParent(atom.transform);
        atom.mainController = control.AddComponent<FreeControllerV3>();
        atom.mainController.control = control.transform;
        atoms.Add(atom);
        return atom;
    }

    public void RemoveAtom(Atom atom)
    {
        atoms.Remove(atom);
        atom.destroyed = true;
        Destroy(atom.gameObject);
    }

    public List<Atom> GetAtoms() => atoms.ToList();

    public Atom GetAtomByUid(string uid) => atoms.FirstOrDefault(a => a.uid == uid);

    public string NormalizeScenePath(string path) => path?.Replace('\\', '/');

    public void SaveJSON(JSONClass json, string path) => File.WriteAllText(path, json.ToString());

    public JSONNode LoadJSON(string path) => File.Exists(path) ? JSONNode.Parse(File.ReadAllText(path)) : null;

    /// <summary>
    /// The body is empty in this stub, so nothing shows, while the host's call brings up its main
    /// HUD.
    /// </summary>
    public void ShowMainHUD(bool show = true, bool setPanel = true)
    {
    }

    public void GetMediaPathDialog(uFileBrowser.FileBrowserCallback callback, string filter = "", string suggestedFolder = null,
        bool fullComputerBrowse = true, bool showDirs = true, bool showKeepOpt = false, string fileRemovePrefix = null,
        bool hideExtension = false, List<uFileBrowser.ShortCut> shortCuts = null, bool browseVarFilesAsDirectories = true,
        bool showInstallFolderInDirectoryList = false)
    {
        // This stub ignores every option and calls the callback at once, before returning, with
        // DialogAnswer. The host instead opens a file browser and calls back later, when the user
        // picks a path.
        Answer(callback);
    }

    internal void Answer(uFileBrowser.FileBrowserCallback callback)
    {
        var path = DialogAnswer;
        DialogAnswer = null;
        if (path != null)
        {
            callback(path);
        }
    }
}

public class Atom : MonoBehaviour
{
    public string type;
    public string uid;
    public Atom parentAtom;
    public FreeControllerV3 mainController;
    public bool destroyed;
    public bool on = true;

    public void SetOn(bool value) => on = value;

    public void SetParentAtom(Atom atom) => parentAtom = atom;

    public void ClearParentAtom() => parentAtom = null;

    public JSONStorable GetStorableByID(string id) =>
        GetComponentsInChildren<JSONStorable>().FirstOrDefault(s => s.storeId == id && s.containingAtom == this);
}

public class FreeControllerV3 : MonoBehaviour
{
    public enum SelectLinkState
    {
        Position
    }

    public Transform control;
    public Rigidbody linkToRB;
    public Rigidbody linkedRB;
    public SelectLinkState linkState;

    /// <summary>
    /// Picks the rigidbody of that name among the scene's atoms, or none.
    /// </summary>
    public void SetLinkToRigidbody(string rigidbodyName)
    {
        linkToRB = SuperController.singleton.GetAtoms().SelectMany(a => a.GetComponentsInChildren<Rigidbody>())
            .FirstOrDefault(rb => rb.name == rigidbodyName);
    }

    public void SelectLinkToRigidbody(Rigidbody rb, SelectLinkState state, bool usePhysicalLink = false, bool modifyState = true)
    {
        linkedRB = rb;
        linkState = state;
    }
}

public class MVRPluginManager : JSONStorable
{
}

public class MVRScript : JSONStorable
{
    private readonly List<UIDynamic> controls = new List<UIDynamic>();

    public JSONStorableBool enabledJSON;
    public MVRPluginManager manager;

    public MVRScript()
    {
        enabledJSON = new JSONStorableBool("enabled", true, value => enabled = value);
    }

    /// <summary>
    /// The controls this script made and has not removed, in the order they were made.
    /// </summary>
    public IList<UIDynamic> Controls => controls.ToList();

    public virtual void Init()
    {
    }

    private T MakeControl<T>(string label) where T : UIDynamic, new()
    {
        var control = new GameObject(label).AddComponent<T>();
        control.label = label;
        controls.Add(control);
        return control;
    }

    private void RemoveControl(UIDynamic control)
    {
        if (control != null && controls.Remove(control))
        {
            Destroy(control.gameObject);
        }
    }

    public UIDynamicButton CreateButton(string label, bool rightSide = false)
    {
        // rightSide is ignored by every Create method in this stub, so controls only gather in one
        // list, whereas the host places them in the right-hand column of the plugin's panel.
        var control = MakeControl<UIDynamicButton>(label);
        control.button = control.gameObject.AddComponent<Button>();
        return control;
    }

    public UIDynamic CreateSpacer(bool rightSide = false) => MakeControl<UIDynamic>(null);

    public UIDynamicToggle CreateToggle(JSONStorableBool param, bool rightSide = false) => MakeControl<UIDynamicToggle>(param.name);

    public UIDynamicSlider CreateSlider(JSONStorableFloat param, bool rightSide = false) => MakeControl<UIDynamicSlider>(param.name);

    public UIDynamicPopup CreatePopup(JSONStorableStringChooser param, bool rightSide = false) => MakeControl<UIDynamicPopup>(param.name);

    public UIDynamicPopup CreateFilterablePopup(JSONStorableStringChooser param, bool rightSide = false) => CreatePopup(param, rightSide);

    public UIDynamicTextField CreateTextField(JSONStorableString param, bool rightSide = false)
    {
        var control = MakeControl<UIDynamicTextField>(param.name);
        param.text = control.gameObject.AddComponent<Text>();
        param.text.text = param.val;
        return control;
    }

    public void RemoveButton(UIDynamicButton control) => RemoveControl(control);
    public void RemoveSpacer(UIDynamic control) => RemoveControl(control);
    public void RemoveToggle(UIDynamicToggle control) => RemoveControl(control);
    public void RemoveSlider(UIDynamicSlider control) => RemoveControl(control);
    public void RemovePopup(UIDynamicPopup control) => RemoveControl(control);
    public void RemoveTextField(UIDynamicTextField control) => RemoveControl(control);
}

public class UIDynamic : MonoBehaviour
{
    public string label;
    public float height;
}

public class UIDynamicButton : UIDynamic
{
    public Button button;
    public Color buttonColor = Color.white;
}

public class UIDynamicToggle : UIDynamic
{
}

public class UIDynamicSlider : UIDynamic
{
}

public class UIDynamicPopup : UIDynamic
{
}

public class UIDynamicTextField : UIDynamic
{
}
