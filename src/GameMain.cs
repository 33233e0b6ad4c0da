using UnityEngine;
using Welvavex.Base.Res;
using Welvavex.Base.Time;
using Logger = Welvavex.Base.Util.Logger;

/// <summary>
/// The game's main behaviour: the engine calls Start, Update once a frame, and OnDestroy, and it
/// drives the resource code from them. The editor fills remoteUrl and localPath.
/// </summary>
public class GameMain : MonoBehaviour
{
    public string remoteUrl;
    public string localPath;

    public void Start()
    {
        NumberToos.GetInstance().Start();
        ResMgr.GetInstance().Start(remoteUrl, localPath);
    }

    public void Update()
    {
        Clock.GetInstance().Update();
        ResMgr.GetInstance().Update();
    }

    public void OnDestroy()
    {
        ResMgr.GetInstance().Shutdown();
        NumberToos.GetInstance().Shutdown();
    }
}
