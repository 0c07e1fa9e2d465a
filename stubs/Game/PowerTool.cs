// Stand-in for the game's PowerTool (host program, not rebuilt): a motor-driven tool (Jackhammer,
// Chainsaw, Melter) that runs while the use button is held (a guest's tool, while the guest holds it)
// and strikes at a steady rate; the server owns the running flag.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PowerTool : HeldItem
{
    protected bool predictedRunning;
    protected bool isRunning;
    private bool _clickLatched;
    [SerializeField] private float strikeInterval = 0.1f;
    private float _sinceStrike;

    public bool IsRunning => isRunning;
    public int Strikes { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStart()
    {
        _clickLatched = true;
        predictedRunning = true;
        CmdSetRunning(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (isRunning && !_clickLatched && Holder == null && isServer) StopRunning();
        if (!isRunning || !isServer)
        {
            _sinceStrike = 0f;
            return;
        }
        for (_sinceStrike += Time.deltaTime; _sinceStrike >= strikeInterval; _sinceStrike -= strikeInterval) OnStrike();
    }

    private void StopRunning()
    {
        predictedRunning = false;
        isRunning = false;
        _clickLatched = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStrike()
    {
        if (isRunning) Strikes++;
    }

    public void CmdSetRunning(bool running)
    {
        UserCode_CmdSetRunning__Boolean(running);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdSetRunning__Boolean(bool running)
    {
        isRunning = running;
    }
}

public class Jackhammer : PowerTool
{
}

public class Chainsaw : PowerTool
{
}

public class Melter : PowerTool
{
}
