/*
 * Bundles seven string fields about frame timing, elapsed and remaining time, plus an invoke flag.
 */
namespace RenderBoss
{
  public struct UIStatsInfo
  {
    public string secsPerFrameRaw;
    public string secsPerFrameAllMachines;
    public string secsPerFrameThisMachine;
    public string frameCount;
    public string timeElapsed;
    public string estimatedFinish;
    public string remaining;
    public bool invoke;
  }
}
