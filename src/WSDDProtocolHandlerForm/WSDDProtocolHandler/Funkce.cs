/*
 * Declares IFunkce, a single parameterless Proved method for runnable functions.
 */
using System.Deployment.Application;
using System.Windows.Forms;
using RalraVel.Data;
using RalraVel.Data.Doc;
using RalraVel.Tools;

namespace WSDDProtocolHandler
{
  public interface IFunkce
  {
    void Proved();
  }
}
