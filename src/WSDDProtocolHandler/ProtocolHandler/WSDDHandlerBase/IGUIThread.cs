/*
 * Exposes a window, balloon notices and error display for WSDD responses, and hands actions to
 * Proved.
 */
using System;
using System.Windows.Forms;
using RalraVel.Data;
using RalraVel.Tools;

namespace WSDDProtocolHandler
{
  public interface IGuiThread
  {
    void Proved(Action a);
    IWin32Window Window { get; }
    void ShowBalloon(string title, string body, int milis);
    bool ShowWhenError(WSDDRespBase baseResp);
  }
}
