/*
 * Pairs a name with a URL string in a small struct.
 */
namespace RenderBoss
{
  struct Url
  {
    public string name;
    public string url;
  }
}
