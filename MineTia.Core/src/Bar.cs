/*
 * Holds one bar: its open time, the four doubles O, H, L, C, a volume and a closed flag.
 */
namespace MineTia.Core;

public struct Bar
{
  public DateTime OpenTime;
  public double O, H, L, C;
  public long Volume;
  public bool Closed;
}
