using Bentley.Interop.MicroStationDGN;

namespace Bentley.SyncXS
{
  /// <summary>
  /// One key point of a cross section element, in window coordinates, with the identifier used to
  /// match it.
  /// </summary>
  public class KeyPoint
  {
    // The unique ID of the element or one of its variations
    public string GUID;
    // 0: an ElementID (not unique) 
    // 1: the mslink 
    // 2: the UniqueID custom item
    // 3: both
    // 4: the element name
    public int Priority;
    // The location of the key point in Cross Section coordinates
    public double Offset;
    public double Elevation;
    public string Side;
    // Later, after we copy the elements over, we'll want to know
    //   if all were found
    public bool Found;
    // The location in Plan Coordinates, since we may need to move
    //   the XS element to eaxctly match this location
    public Point3d PlanPoint;
    // The key point location stored in the element, so we don't need 
    //   to get a new XS location when the window doesn't move,
    //   just the xyz may have moved
    public Point3d Position;

    public KeyPoint(string NewGUID, double NewOffset, double NewElevation, string NewSide, Point3d NewPosition)
    {
      this.GUID = NewGUID;
      // Starts at the weakest identifier kind, 0, until set otherwise.
      this.Priority = 0;
      this.Offset = NewOffset;
      this.Elevation = NewElevation;
      this.Side = NewSide;
      // Stays false until the point is matched after copying.
      this.Found = false;
      // Left unset here, to be filled in later.
      this.PlanPoint = default(Point3d);
      this.Position = NewPosition;
    }

  }
}
