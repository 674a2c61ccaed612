/*
 * Carries per-frame render statistics: numeric frame, thread and timing values alongside four
 * string fields.
 */
namespace RenderBoss.Renders
{
  public struct StatsPanelInfo
  {
    public int frameNumber;
    public int threadCount;
    public double averageSecsPerThread;
    public bool isRenderingVideo;
    public string LastFrameTime;
    public string OverallSecsPerFrame;
    public string AvgSecsPerFramePerThreadTime;
    public string FrameCount;
  }
}
