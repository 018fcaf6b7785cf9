/*
 * Holds pair records in memory and finds them by Rhino or Grasshopper path, comparing full paths
 * without regard to case.
 */
using System.Collections.Generic;
using System.Linq;
namespace RGLink.Core
{
  public sealed class PairIndex {
    readonly List<PairRecord> records=new();
    /// <summary>
    /// Removing earlier records with the same PairId first keeps one record per pair.
    /// </summary>
    public void Add(PairRecord record){records.RemoveAll(item=>item.PairId==record.PairId);records.Add(record);}
    public bool HasConflict(string rhino,string gh)=>records.Any(item=>PathResolver.Equal(item.RhinoPath,rhino)||PathResolver.Equal(item.GrasshopperPath,gh));
    public PairRecord Find(string path)=>records.FirstOrDefault(item=>PathResolver.Equal(item.RhinoPath,path)||PathResolver.Equal(item.GrasshopperPath,path));
  }
}
