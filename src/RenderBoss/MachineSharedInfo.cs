/*
 * Groups one machine's reported details into public fields: mostly strings, plus integer thread,
 * CPU and policy values, a long RAM figure and an array of MAC strings.
 */
namespace RenderBoss
{
  public struct MachineSharedInfo
  {
    public string name;
    public string os;
    public string status;
    public string rendering;
    public string frames;
    public string label;
    public string lastWriteTime;
    public string ip;
    public string localIp;
    public string version;
    public int videoPolicy;
    public int threads;
    public int cpu;
    public long ram;
    public string[] macs;
  }
}
