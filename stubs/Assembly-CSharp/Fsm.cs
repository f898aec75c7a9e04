// Stand-in for the game's FSM and State (host assembly, not on this machine): only what the plug-in calls.
using System.Collections.Generic;

public partial class FSM
{
    public Dictionary<string, State> states = new Dictionary<string, State>();
    public State currentState;
    public string currentStateName = "", defaultStateName = "Idle", queuedState;
    public void AddState(State state) { states[state.name] = state; }
    public bool HasState(string stateName) => stateName != null && states.ContainsKey(stateName);
    // Leaves the current state (OnExit) and enters the named one (OnEnter); the same state is re-entered only when reEnter is set.
    public bool ChangeState(string stateName, bool reEnter = false)
    {
        if (!HasState(stateName) || (!reEnter && currentState != null && currentStateName == stateName)) return false;
        State next = states[stateName];
        if (currentState != null) currentState.OnExit();
        currentState = next; currentStateName = stateName; queuedState = null;
        next.OnEnter();
        return true;
    }
    // Applies a queued transition, which the game uses for transitions allowed from any state (hurt, death, fall).
    public void AnyStateUpdate()
    {
        if (string.IsNullOrEmpty(queuedState)) return;
        string next = queuedState; queuedState = null;
        ChangeState(next, true);
    }
    public void Update() { AnyStateUpdate(); if (currentState != null) currentState.Update(); }
    public void FixedUpdate() { if (currentState != null) currentState.FixedUpdate(); }
    public void LateUpdate() { if (currentState != null) currentState.LateUpdate(); }
}

public abstract partial class State
{
    public string name;
    public FSM fsm;
    public float stateTimer;
    protected State(string name, FSM fsm) { this.name = name; this.fsm = fsm; }
    public virtual void OnEnter() { stateTimer = 0f; }
    public virtual void OnExit() { }
    public virtual void Update() { stateTimer += UnityEngine.Time.deltaTime; }
    public virtual void FixedUpdate() { }
    public virtual void LateUpdate() { }
}

public partial class State<T> : State
{
    public T parent;
    public State(string name, FSM fsm, T parent) : base(name, fsm) { this.parent = parent; }
}
