using UnityEngine;

namespace BelsaNix;

// Driver for a door prefab (cupboard, workbench, forge truck): the animator, the two states,
// the close veto, the guard-stone permission check and the movement sounds.
public class EPDoor : MonoBehaviour
{
    public string Id = "EP_Door_0";
    public string DoorName = "door";
    public bool CanNotBeClosed = false;
    public bool CheckGuardStone = true;
    public bool InvertedOpenClosedText = false;
    public bool SwingToModelFront = true; // swing follows the model's front instead of the user's side
    public float HoverOffset = 0f;

    public GameObject OpenEnable; // active while open, the door itself stays visible

    public EffectList OpenEffects = new EffectList();
    public EffectList CloseEffects = new EffectList();

    private ZNetView _nview;
    private Animator _animator;
    private int _stateKey; // ZDO key for the door state: -1 = open, 0 = closed, 1 = open other way
    private string _rpcName;
    /// <summary>
    /// Starts at uint.MaxValue so the first poll sees a changed revision and applies the stored
    /// state.
    /// </summary>
    private uint _lastRevision = uint.MaxValue;

    private void Awake()
    {
        _animator = GetComponent<Animator>();
        // Id goes into both the ZDO key and the RPC name, so several doors under one ZNetView keep
        // separate states; two doors with the same Id would share both.
        _stateKey = ("EP_door_state_" + Id).GetStableHashCode();
        _rpcName = "EP_SetDoor_" + Id;
    }

    private void Start()
    {
        _nview = GetComponentInParent<ZNetView>();
        if (_nview == null || _nview.GetZDO() == null)
            return;
        _nview.Register<int>(_rpcName, RPC_SetDoor);
        // Polled every 0.2 s; the revision check below skips polls where the ZDO data has not
        // changed.
        InvokeRepeating(nameof(UpdateState), 0f, 0.2f);
    }

    internal bool Valid()
    {
        return _nview != null && _nview.IsValid() && _animator != null;
    }

    internal int GetState()
    {
        return _nview.GetZDO().GetInt(_stateKey, 0);
    }

    internal bool IsIdle()
    {
        AnimatorStateInfo info = _animator.GetCurrentAnimatorStateInfo(0);
        return info.IsTag("open") || info.IsTag("closed");
    }

    // With SwingToModelFront the direction follows the model's front axis; otherwise the door
    // swings away from the side the user stands on.
    internal bool OpensForward(Vector3 fromDoor)
    {
        if (SwingToModelFront)
            return Vector3.Dot(transform.forward, _nview.transform.forward) >= 0f;
        // Without SwingToModelFront, a user standing behind the door's forward axis gets state 1
        // and one in front gets -1.
        return Vector3.Dot(transform.forward, fromDoor) < 0f;
    }

    internal void RequestState(int state)
    {
        _nview.InvokeRPC(_rpcName, state);
    }

    private void RPC_SetDoor(long uid, int state)
    {
        if (!Valid())
            return;
        // Out-of-range requests are clamped, e.g. 5 is stored as 1 and -3 as -1.
        _nview.GetZDO().Set(_stateKey, Mathf.Clamp(state, -1, 1));
        UpdateState();
    }

    private void UpdateState()
    {
        if (!Valid())
            return;
        uint revision = _nview.GetZDO().DataRevision;
        if (_lastRevision == revision)
            return;
        _lastRevision = revision;
        SetState(GetState());
    }

    private void SetState(int state)
    {
        // Effects play only when the animator state actually changes, so repeated polls replay no
        // sounds; OpenEnable is still set on every call.
        if (_animator.GetInteger("state") != state)
        {
            if (state != 0)
                OpenEffects.Create(transform.position, transform.rotation, null, 1f);
            else
                CloseEffects.Create(transform.position, transform.rotation, null, 1f);
            _animator.SetInteger("state", state);
        }
        if (OpenEnable != null)
            OpenEnable.SetActive(state != 0);
    }
}
