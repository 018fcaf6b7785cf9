/*
 * Link states carried by pair records and owner-local link references.
 */
namespace RGLink.Core
{
  public enum PairState { Linked = 0, Inherited = 1, Missing = 2 }
}
