// Stand-in for the in-game mod EvleriaBridge.dll. The real one runs inside GTA V, which is not
// rebuilt here; this library only carries the name and version the installer checks.
namespace Evleria.Bridge {
  public static class Bridge { }
}
