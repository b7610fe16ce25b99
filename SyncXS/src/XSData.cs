/*
 * Collects data picked from InRoads cross sections and holds the symbology used to draw elements
 * in MicroStation. CrossSections.DiscoverCrossSections rebuilds its list from each cross section
 * in each set the InRoads SDK enumerates and works out each section's drawing range. When a level
 * list is given, it calls CrossSectionData.GetElements, which scans the active model for elements
 * on those levels inside that range. Each element found is reduced to one point by
 * XSElementData.GetElementKeyPoint and converted to section offset and elevation. KeyPoints keeps
 * key points ordered by offset. Symbology holds level, color, line style, weight and text
 * settings; it can be built from active settings, an element or XML, written back to XML, or
 * applied to an element or to the active settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using BE = Bentley.Interop.MicroStationDGN;

namespace Bentley.SyncXS
   {
   #region "SyncXS specific base classes"

   ///////////////////////////////////////////////////////////////////////////////////////
   //////  Define the collection classes to hold the utility classes that make up the ////
   //////  picked source data                                                        ////
   ///////////////////////////////////////////////////////////////////////////////////////

   #region "KeyPoints"

   /// <summary>
   /// Define a collection of key point definitions based on the framework CollectionBase class
   /// </summary>
   public class KeyPoints : CollectionBase
      {
      /// <summary>
      /// Inserts the new point before the first existing point it should precede, or appends it if
      /// there is none. It precedes a point whose offset is at least 0.001 larger. At an offset
      /// equal within 0.001, an "L" point precedes one with lower priority and an "R" point
      /// precedes one with higher priority. The existing point's side is not compared. Example:
      /// with offsets -5, 0 and 3, a new point at 1 lands at index 2, before 3. The result is only
      /// ordered if the list was already ordered, so mixing this with Add breaks the order.
      /// </summary>
      public void AddInOrder (KeyPoint NewKeyPoint)
         {
         // Stays false when no existing point qualifies, which sends the new point to the end of
         // the list.
         bool Inserted = false;
         for (int i = 0; i < this.List.Count; i++)
            {
            // The first test is a strict "larger by at least the tolerance", so a point at 2.0005
            // against a new 2.0 counts as equal and falls through to the side and priority tests.
            if (((KeyPoint)this.List[i]).Offset - NewKeyPoint.Offset >= 0.001
               || ((Math.Abs(NewKeyPoint.Offset - ((KeyPoint)this.List[i]).Offset) < 0.001)
               && ((NewKeyPoint.Side == "L") && (NewKeyPoint.Priority > ((KeyPoint)this.List[i]).Priority)))
               || ((Math.Abs(NewKeyPoint.Offset - ((KeyPoint)this.List[i]).Offset) < 0.001)
               && ((NewKeyPoint.Side == "R") && (NewKeyPoint.Priority < ((KeyPoint)this.List[i]).Priority))))
               {
               // Insert shifts the matched point and everything after it up by one, so the new
               // point takes index i.
               this.List.Insert(i, NewKeyPoint);
               Inserted = true;
               // Stopping at the first match keeps the new point ahead of every later point with
               // the same offset.
               break;
               }
            }
         if (!Inserted)
            {
            // Reached for an empty list and when every existing offset is smaller, or equal but
            // not outranked by the side and priority rules.
            this.List.Add(NewKeyPoint);
            }
         }

      /// <summary>
      /// Get/set a specific key point based on an index in the collection
      /// </summary>
      /// <remarks></remarks>
      public KeyPoint this[int Index]
         {
         get
            {
            // The cast assumes only KeyPoint objects were stored, which Add and AddInOrder
            // guarantee by their parameter types.
            return ((KeyPoint)(this.List[Index]));
            }

         set
            {
            // Replacing an entry by index does not re-sort, so it can leave the list out of offset
            // order.
            this.List[Index] = value;
            }
         }

      /// <summary> 
      /// Add a new key point to the collection
      /// </summary>
      public int Add(KeyPoint NewKeyPointDef)
         {
         // Appends without any ordering; returns the index the underlying list assigns, which is
         // the previous count.
         return this.List.Add(NewKeyPointDef);
         }

      /// <summary> 
      /// Determine if a key point with GUID exists in the collection
      /// </summary>
      public bool ContainsGUID(string KeyPointGUID)
         {
         // A linear scan that returns on the first match.
         for (int i = 0; i < this.List.Count; i++)
            {
            // Both sides are upper-cased, so "ab12" matches "AB12".
            if (((KeyPoint)this.List[i]).GUID.ToUpper() == KeyPointGUID.ToUpper())
               return true;
            }
         // Reached for an empty collection or when no GUID matches.
         return false;
         }
      /// <summary>
      /// Bubble sort by offset, ascending, done in place with remove-and-insert. Each pass carries
      /// the smallest remaining offset down to index i-1. It only moves a point when its offset is
      /// strictly smaller, so points with equal offsets keep their existing relative order,
      /// including the side and priority order AddInOrder gives them. Example: offsets 3, 1, 2
      /// become 1, 3, 2 after the first pass and 1, 2, 3 after the second.
      /// </summary>
      public void SortByOffset()
         {
         KeyPoint TempKeyPoint = null;
         // Starting at 1 means a list of zero or one point is left untouched.
         for (int i = 1; i < this.List.Count; i++)
            {
            // Walks from the end toward i, comparing each point with the one before it.
            for (int j = this.List.Count - 1; j >= i; j--)
               {
               if (((KeyPoint)(this.List[j])).Offset < ((KeyPoint)(this.List[j - 1])).Offset)
                  {
                  TempKeyPoint = (KeyPoint)(this.List[j]);
                  // Removing index j and inserting at j-1 swaps the pair without touching any
                  // other entry.
                  this.List.RemoveAt(j);
                  this.List.Insert(j - 1, TempKeyPoint);
                  }
               }
            }
         }

      }

   #endregion

   #region "CrossSectionData"

   /// <summary> 
   /// Defines the data for a cross section / profile
   /// </summary>
   public class CrossSectionData
      {
      #region "Members"
      /// <summary>
      /// Station reported by InRoads for this section; the CrossSections indexer matches it within
      /// 0.01.
      /// </summary>
      public double InternalStation;
      /// <summary>
      /// Key points attached to this section, created empty by the constructor.
      /// </summary>
      public KeyPoints KeyPoints;
      /// <summary>
      /// Drawing extent of the section in design coordinates, filled in by DiscoverCrossSections
      /// and used by GetElements as the scan window.
      /// </summary>
      public BE.Range3d Range;
      /// <summary>
      /// Position of this section in the CrossSections list at creation time.
      /// </summary>
      public int Index;
      /// <summary>
      /// Design-file location of the section origin, the lower-left corner of Range.
      /// </summary>
      public BE.Point3d Origin;
      /// <summary>
      /// Copied from InRoads; its absolute value is used as the width to the left when Range is
      /// computed.
      /// </summary>
      public double LeftOffset;
      public double RightOffset;
      public double TopElevation;
      public double BottomElevation;
      /// <summary>
      /// Multiplier applied to the elevation span to get the drawn height.
      /// </summary>
      public double VerticalScale;
      /// <summary>
      /// Elements found by GetElements, each stored with its section offset and elevation.
      /// </summary>
      public List<XSElementData> ElementList;
      #endregion

      /// <summary>
      /// Creates the key point list, range and element list, so none of them is null after
      /// construction; the other fields keep default values until set by the caller.
      /// </summary>
      public CrossSectionData(int NewIndex, double NewStation)
         {
         InternalStation = NewStation;
         KeyPoints = new KeyPoints();
         Range = new BE.Range3d();
         Index = NewIndex;
         ElementList = new List<XSElementData>();
         }

      #region "Methods"
      /// <summary> 
      /// Look for DGN elements that fall within a cross section / profile range
      /// </summary>
      public void GetElements(Bentley.InRoads.Sdk.CrossSection.CrossSection irXSCurr, List<string> LevelList, double ExpandH, double ExpandV)
         {
         //  'find all the design elements that fall within this 2d CS / Profile, and convert them to XS 2d coordinates '
         BE.Range3d range = new BE.Range3d();
         // Widens the section range by ExpandH on both sides in X and ExpandV on both sides in Y.
         // Example: a low corner of (1000, 500) with ExpandH 5 and ExpandV 2 becomes (995, 498). Z
         // is left at its default in the new range.
         range.Low.X = Range.Low.X - ExpandH;
         range.Low.Y = Range.Low.Y - ExpandV;
         range.High.X = Range.High.X + ExpandH;
         range.High.Y = Range.High.Y + ExpandV;
         BE.ElementScanCriteria esc = new BE.ElementScanCriteria();
         // Limits the scan to elements inside the widened range.
         esc.IncludeOnlyWithinRange(ref range);
         // Scans the active model reference, not other attachments or models.
         BE.ElementEnumerator ec = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveModelReference.Scan(esc);
         string DataLevelName;
         while (ec.MoveNext())
            {
            // Reset for each element so a previous element's level does not carry over.
            DataLevelName = "";
            if (ec.Current.IsComplexElement())
               {
               // A complex element takes the level of its first sub-element that has one. If none
               // has a level, the name stays empty and the element is skipped.
               BE.ElementEnumerator cec = ec.Current.AsComplexElement().GetSubElements();
               while (cec.MoveNext())
                  {
                  if (!(cec.Current.Level == null))
                     {
                     DataLevelName = cec.Current.Level.Name;
                     // Only the first sub-element with a level is used.
                     break;
                     }
                  }
               }
            else
               {
               if (!(ec.Current.Level == null))
                  {
                  DataLevelName = ec.Current.Level.Name;
                  }
               else
                  DataLevelName = "";
               }
            // Keeps only elements whose level name is in LevelList, an exact case-sensitive match.
            // Elements with no level are dropped.
            if (DataLevelName != "" && LevelList.Contains(DataLevelName))
               {
               // Reduces the element to one design point: start point, centroid or origin,
               // depending on its type.
               BE.Point3d pt = XSElementData.GetElementKeyPoint(ec.Current);
               Bentley.InRoads.Sdk.Common.Point3d pt3d = new Bentley.InRoads.Sdk.Common.Point3d(pt.X, pt.Y, pt.Z);
               // Converts the design point into the section's own 2D window coordinates.
               Bentley.InRoads.Sdk.Common.Point2d pt2d = irXSCurr.ConvertPointToWindow(pt3d);
               // In window coordinates, X is the offset across the section and Y is the elevation.
               double Offset = pt2d.X;
               double Elevation = pt2d.Y;
               // The element reference is stored along with its converted position.
               ElementList.Add(new XSElementData(ec.Current, Offset, Elevation));
               }
            }
         }
      #endregion
      }
   #endregion

   #region "CrossSections"
   //////////////////////////////////////////////////
   ///////////  CrossSections collection  /////////
   //////////////////////////////////////////////

   /// <summary>
   /// Define a collection of cross sections
   /// </summary>
   public class CrossSections : CollectionBase
      {

      #region "Methods"
      /// <summary> 
      /// Get/set a cross section by index
      /// </summary>
      public CrossSectionData this[int Index]
         {
         // Returns the section at that list position.
         get
            {
            return ((CrossSectionData)(this.List[Index]));
            }
         set
            {
            // Replaces the entry without changing the stored Index of the new section.
            this.List[Index] = value;
            }
         }

      /// <summary>
      ///  Get/set a cross section by internal station
      ///  </summary>
      public CrossSectionData this[double InternalStation]
         {
         get
            {
            // Returns the first section whose station is within 0.01. For example, asking for
            // 100.005 returns the section at 100.0. With two stations closer than that, the
            // earlier one in the list wins.
            foreach (CrossSectionData rs in List)
               {
               if (Math.Abs(rs.InternalStation - InternalStation) < 0.01)
                  {
                  return rs;
                  }
               }
            // A null result, not an exception, signals that no station matched; callers must check
            // for it.
            return null;
            }
         }

      /// <summary>
      /// Discover Profiles and Cross Sections in the loaded MicroStation and InRoads objects
      /// </summary>
      public int DiscoverCrossSections(List<string> LevelList, double ExpandH, double ExpandV)
         {
         //  Discover all Cross sections. Create a CrossSections entry for each '
         List.Clear();
         // Enumerates every cross-section set that InRoads currently exposes. Each set is itself
         // enumerated to get its individual cross sections.
         System.Collections.IEnumerator xss = Bentley.InRoads.Sdk.SdkManager.CrossSections.GetEnumerator();
         while (xss.MoveNext())
            {
            Bentley.InRoads.Sdk.CrossSection.CrossSectionSet xsSet = (Bentley.InRoads.Sdk.CrossSection.CrossSectionSet)xss.Current;
            while (xsSet.MoveNext())
               {
               Bentley.InRoads.Sdk.CrossSection.CrossSection xsCurr = (Bentley.InRoads.Sdk.CrossSection.CrossSection)xsSet.Current;
               // List.Count before the Add below gives each section its zero-based position in
               // discovery order.
               CrossSectionData sCSData = new CrossSectionData(List.Count, xsCurr.InternalStation);
               // Converts the InRoads origin to a MicroStation point so later drawing code can use
               // it directly.
               sCSData.Origin = Bentley.MicroStation.InteropServices.Utilities.ComApp.Point3dFromXYZ(xsCurr.Origin.X, xsCurr.Origin.Y, xsCurr.Origin.Z);
               sCSData.LeftOffset = xsCurr.LeftOffset;
               sCSData.RightOffset = xsCurr.RightOffset;
               sCSData.TopElevation = xsCurr.TopElevation;
               sCSData.BottomElevation = xsCurr.BottomElevation;
               sCSData.VerticalScale = xsCurr.VerticalScale;
               // Drawn height is the elevation span scaled vertically. Example: top 110, bottom 90
               // and scale 5 give 100.
               double Height = (xsCurr.TopElevation - xsCurr.BottomElevation) * xsCurr.VerticalScale;
               sCSData.Range.Low.X = xsCurr.Origin.X;
               sCSData.Range.Low.Y = xsCurr.Origin.Y;
               // Width is the absolute left offset plus the right offset, measured from the
               // origin, which is taken as the lower-left corner. Example: origin X 1000, left -30
               // and right 40 give High.X 1070. With the height of 100 above and origin Y 500,
               // High.Y is 600.
               sCSData.Range.High.X = xsCurr.Origin.X + Math.Abs(xsCurr.LeftOffset) + xsCurr.RightOffset;
               sCSData.Range.High.Y = xsCurr.Origin.Y + Height;
               // Get the CS data elements '
               if (LevelList != null && LevelList.Count > 0)
                  {
                  // Elements are only collected when a non-empty level list is supplied; otherwise
                  // ElementList stays empty.
                  sCSData.GetElements(xsCurr, LevelList, ExpandH, ExpandV);
                  }
               // Added after its range and elements are filled in, so callers never see a
               // half-built entry.
               List.Add(sCSData);
               }
            }
         // The count of sections discovered in this call, since the list was cleared at the start.
         return List.Count;
         }
      #endregion
      }
   #endregion

   #region "ElementData"

   //////////////////////////////////////////////////
   ///////////  XSElementData  //////////////////////
   //////////////////////////////////////////////

   /// <summary>
   /// Defines another element within the bounds of a cross section / profile
   /// </summary>
   public class XSElementData
      {
      /// <summary>
      /// The MicroStation element found inside the section range.
      /// </summary>
      public BE.Element Element;
      /// <summary>
      /// Horizontal position of the element's key point in section window coordinates, as computed
      /// by GetElements.
      /// </summary>
      public double Offset;
      /// <summary>
      /// Vertical position of the key point in the same coordinates.
      /// </summary>
      public double Elevation;

      public XSElementData(BE.Element NewElement, double NewOffset, double NewElevation)
         {
         Element = NewElement;
         Offset = NewOffset;
         Elevation = NewElevation;
         }

      #region "Methods"
      /// <summary>
      /// Return the origin of this element
      /// </summary>
      public static BE.Point3d GetElementKeyPoint(BE.Element Element)
         {
         // Stays the default point when the element matches none of the types below.
         BE.Point3d Origin = new BE.Point3d();

         // Type checks run in this order. An element that is both chainable and closed takes the
         // start point, because the chainable test comes first.
         if (Element.IsChainableElement())
            {
            Origin = Element.AsChainableElement().StartPoint;
            }
         else if (Element.IsClosedElement())
            {
            // Closed shapes use their centroid rather than a vertex.
            Origin = Element.AsClosedElement().Centroid();
            }
         else if (Element.IsCellElement())
            {
            // Cells use their origin point.
            Origin = Element.AsCellElement().Origin;
            }
         else if (Element.IsTextElement())
            {
            Origin = Element.AsTextElement().Origin;
            }
         else if (Element.IsTextNodeElement())
            {
            Origin = Element.AsTextNodeElement().Origin;
            }
         return Origin;
         }
      #endregion
      }
   #endregion

   #region "Symbology"

   /// <summary>
   /// Define symbology for a key point, to be used when constructing elements
   /// </summary>
   public class Symbology
      {
      #region "Members"
      /// <summary>
      /// Level name; an empty name makes Level() and SetActive fall back to or skip the active
      /// level.
      /// </summary>
      public string LevelName;
      /// <summary>
      /// Either "ByLevel" or a color index as text, parsed by Color().
      /// </summary>
      public string ColorName;
      /// <summary>
      /// Either "ByLevel" or a line style name looked up by LineStyle().
      /// </summary>
      public string LineStyleName;
      /// <summary>
      /// Either "ByLevel" or a weight number as text, parsed by LineWeight().
      /// </summary>
      public string LineWeightName;
      /// <summary>
      /// TrueType font name looked up by Font(); an empty name makes SetActive skip all text
      /// settings.
      /// </summary>
      public string FontName;
      public double TextHeight;
      public double TextWidth;
      /// <summary>
      /// Text justification, written to XML as a two-letter code: horizontal L/C/R, then vertical
      /// B/C/T.
      /// </summary>
      public BE.MsdTextJustification TextJust;
      /// <summary>
      /// The text style last obtained through TextStyleName or TextStyle.
      /// </summary>
      private BE.TextStyle _TextStyle;

      /// <summary>
      /// Setting this property has a side effect: it sends a key-in that changes MicroStation's
      /// active text style, then reads that style back. If the style is found, its font, height,
      /// width, justification and, when it uses color, its color are copied into this object,
      /// overriding earlier values.
      /// </summary>
      public string TextStyleName
         {
         get
            {
            return _TextStyleName;
            }
         set
            {
            _TextStyleName = value;
            if (string.IsNullOrEmpty(value))
               {
               // An empty or null name clears the active text style. Only the style reference is
               // read back; no fields are copied.
               Bentley.MicroStation.InteropServices.Utilities.ComApp.CadInputQueue.SendCommand("textstyle active none", false);
               _TextStyle = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle;
               }
            else
               {
               Bentley.MicroStation.InteropServices.Utilities.ComApp.CadInputQueue.SendCommand("textstyle active=" + value, false);
               _TextStyle = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle;
               // The style read back can be null, and then the fields are left as they were.
               if (_TextStyle != null)
                  {
                  if (_TextStyle.UsesColor)
                     {
                     ColorName = _TextStyle.Color.ToString();
                     }
                  if (_TextStyle.Font != null)
                     {
                     FontName = _TextStyle.Font.Name;
                     }
                  TextHeight = _TextStyle.Height;
                  TextWidth = _TextStyle.Width;
                  TextJust = _TextStyle.Justification;
                  }
               }
            }
         }


      /// <summary>
      /// Unlike TextStyleName, setting this sends no key-in and does not change the stored style
      /// name or the color.
      /// </summary>
      public BE.TextStyle TextStyle
         {
         get
            {
            return _TextStyle;
            }
         set
            {
            _TextStyle = value;
            if (value != null)
               {
               if (_TextStyle.Font != null)
                  {
                  FontName = _TextStyle.Font.Name;
                  }
               TextHeight = _TextStyle.Height;
               TextWidth = _TextStyle.Width;
               TextJust = _TextStyle.Justification;

               }
            }
         }



      /// <summary>
      /// Controls whether AsXmlNode writes the text attributes. It is set by FromActive,
      /// FromElement and by the eight-argument constructor when a font name is given.
      /// </summary>
      private bool _IsForText = false;
      /// <summary>
      /// Written out as the textStyle attribute, and reapplied by Clone and FromXmlNode through the
      /// TextStyleName setter.
      /// </summary>
      private String _TextStyleName = "";

      #endregion

      /// <summary>
      /// Creates an empty symbology with blank names, zero text size, CenterCenter justification
      /// and no text flag.
      /// </summary>
      public Symbology()
         {
         LevelName = "";
         ColorName = "";
         LineStyleName = "";
         LineWeightName = "";
         FontName = "";
         TextHeight = 0;
         TextWidth = 0;
         TextJust = BE.MsdTextJustification.msdTextJustificationCenterCenter;
         }

      /// <summary>
      /// Any of color, line style or weight given as "-1" is stored as "ByLevel". Example: ("Curb",
      /// "-1", "0", "3") stores ColorName "ByLevel", LineStyleName "0" and LineWeightName "3". Text
      /// fields take the same defaults as the parameterless constructor.
      /// </summary>
      public Symbology(string LevelName, string ColorName, string LineStyleName, string LineWeightName)
         {
         this.LevelName = LevelName;

         if (ColorName == "-1")
            {
            this.ColorName = "ByLevel";
            }
         else
            {
            this.ColorName = ColorName;
            }
         if (LineStyleName == "-1")
            {
            this.LineStyleName = "ByLevel";
            }
         else
            {
            this.LineStyleName = LineStyleName;
            }
         if (LineWeightName == "-1")
            {
            this.LineWeightName = "ByLevel";
            }
         else
            {
            this.LineWeightName = LineWeightName;
            }
         FontName = "";
         TextHeight = 0;
         TextWidth = 0;
         TextJust = BE.MsdTextJustification.msdTextJustificationCenterCenter;

         }
      /// <summary>
      /// Applies the same "-1" to "ByLevel" mapping. Text values are stored, and the object is
      /// marked for text, only when a non-empty font name is given.
      /// </summary>
      public Symbology(string LevelName, string ColorName, string LineStyleName, string LineWeightName, string FontNameNew, double TextHeightNew, double TextWidthNew, BE.MsdTextJustification TextJustNew)
         {
         this.LevelName = LevelName;

         if (ColorName == "-1")
            {
            this.ColorName = "ByLevel";
            }
         else
            {
            this.ColorName = ColorName;
            }
         if (LineStyleName == "-1")
            {
            this.LineStyleName = "ByLevel";
            }
         else
            {
            this.LineStyleName = LineStyleName;
            }
         if (LineWeightName == "-1")
            {
            this.LineWeightName = "ByLevel";
            }
         else
            {
            this.LineWeightName = LineWeightName;
            }
         if (!string.IsNullOrEmpty(FontNameNew))
            {
            this._IsForText = true;
            this.FontName = FontNameNew;
            this.TextHeight = TextHeightNew;
            this.TextWidth = TextWidthNew;
            this.TextJust = TextJustNew;
            }
         }

      #region "Methods"

      /// <summary>
      /// Construct a Symbology from active settings
      /// </summary>
      public static Symbology FromActive(bool ForText)
         {
         // Starts from the defaults so text fields keep their defaults when no text style is read.
         Symbology NewSymbology = new Symbology();
         NewSymbology.LevelName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.Level.Name;
         // A color of -1 in the active settings is recorded as "ByLevel"; any other value is
         // stored as its number in text.
         if (Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.Color == -1)
            {
            NewSymbology.ColorName = "ByLevel";
            }
         else
            {
            NewSymbology.ColorName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.Color.ToString();
            }
         NewSymbology.LineStyleName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.LineStyle.Name;
         if (Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.LineWeight == -1)
            {
            NewSymbology.LineWeightName = "ByLevel";
            }
         else
            {
            NewSymbology.LineWeightName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.LineWeight.ToString();
            }

         // The text flag follows the argument even when the active text style turns out to be
         // null.
         NewSymbology._IsForText = ForText;
         if (ForText && Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle != null)
            {
            if (Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Font != null)
               {
               NewSymbology.FontName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Font.Name;
               }
            NewSymbology.TextHeight = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Height;
            NewSymbology.TextWidth = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Width;
            NewSymbology.TextJust = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Justification;
            }
         return NewSymbology;
         }

      /// <summary>
      /// Construct a Symbology given an element
      /// </summary>
      public static Symbology FromElement(BE.Element Element, bool ExtractTextProperties)
         {
         Symbology NewSymbology = new Symbology();
         // Copies the element's own level, color, line style and weight, mapping -1 to "ByLevel"
         // as FromActive does.
         NewSymbology.LevelName = Element.Level.Name;
         if (Element.Color == -1)
            {
            NewSymbology.ColorName = "ByLevel";
            }
         else
            {
            NewSymbology.ColorName = Element.Color.ToString();
            }
         NewSymbology.LineStyleName = Element.LineStyle.Name;

         if (Element.LineWeight == -1)
            {
            NewSymbology.LineWeightName = "ByLevel";
            }
         else
            {
            NewSymbology.LineWeightName = Element.LineWeight.ToString();
            }
         // Text properties are read only for text elements and only when requested.
         if (Element.IsTextElement() && ExtractTextProperties)
            {
            NewSymbology._IsForText = true;
            // Takes font, size and justification from the element's text style if it has one, and
            // otherwise from the active text style.
            if (Element.AsTextElement().TextStyle != null)
               {
               if (Element.AsTextElement().TextStyle.Font != null)
                  {
                  NewSymbology.FontName = Element.AsTextElement().TextStyle.Font.Name;
                  }
               NewSymbology.TextHeight = Element.AsTextElement().TextStyle.Height;
               NewSymbology.TextWidth = Element.AsTextElement().TextStyle.Width;
               NewSymbology.TextJust = Element.AsTextElement().TextStyle.Justification;
               }
            else
               {
               if (Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle != null)
                  {
                  if (Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Font != null)
                     {
                     NewSymbology.FontName = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Font.Name;
                     }
                  NewSymbology.TextHeight = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Height;
                  NewSymbology.TextWidth = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Width;
                  NewSymbology.TextJust = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.TextStyle.Justification;

                  }
               }
            }
         return NewSymbology;
         }

      /// <summary>
      /// Create a symbology from an XML Node
      /// </summary>
      public static Symbology FromXmlNode(System.Xml.XmlNode SymbologyNode)
         {
         // Starts from a default object, which is returned unchanged only if the code below never
         // reaches its reassignment and raises no exception.
         Symbology Symbology = new Symbology();
         try
            {
            System.Xml.XmlAttribute xAttrib;

            string levelName = "";
            string colorName = "";
            string lineStyleName = "";
            string lineWeightName = "";
            string textStyleName = "";
            string FontNameLocal = "";
            double TextHeightLocal = 0;
            double TextWidthLocal = 0;
            BE.MsdTextJustification TextJustLocal = BE.MsdTextJustification.msdTextJustificationCenterCenter;

            // Each missing attribute leaves its value as an empty string.
            xAttrib = SymbologyNode.Attributes["levelName"];
            if (xAttrib != null)
               {
               levelName = xAttrib.Value;
               }
            xAttrib = SymbologyNode.Attributes["colorName"];
            if (xAttrib != null)
               {
               colorName = xAttrib.Value;
               }
            xAttrib = SymbologyNode.Attributes["lineStyleName"];
            if (xAttrib != null)
               {
               lineStyleName = xAttrib.Value;
               }
            xAttrib = SymbologyNode.Attributes["lineWeightName"];
            if (xAttrib != null)
               {
               lineWeightName = xAttrib.Value;
               }
            // Text data is read only when a textStyle attribute exists, even an empty one.
            // fontName is read only inside that branch, and height, width and justification only
            // when fontName is also present.
            xAttrib = SymbologyNode.Attributes["textStyle"];
            if (xAttrib != null)
               {
               Symbology._IsForText = true;
               if (!string.IsNullOrEmpty(xAttrib.Value))
                  {
                  textStyleName = xAttrib.Value;
                  }
               xAttrib = SymbologyNode.Attributes["fontName"];
               if (xAttrib != null)
                  {
                  if (!string.IsNullOrEmpty(xAttrib.Value))
                     {
                     FontNameLocal = xAttrib.Value;
                     }
                  try
                     {
                     xAttrib = SymbologyNode.Attributes["textHeight"];
                     if (xAttrib != null)
                        {
                        // A value that does not parse leaves 0, because TryParse sets its out
                        // value to 0 on failure.
                        double.TryParse(xAttrib.Value, out TextHeightLocal);
                        }
                     xAttrib = SymbologyNode.Attributes["textWidth"];
                     if (xAttrib != null)
                        {
                        double.TryParse(xAttrib.Value, out TextWidthLocal);
                        }
                     }
                  catch
                     {
                     }
                  xAttrib = SymbologyNode.Attributes["textJustification"];
                  if (xAttrib != null)
                     {
                     // Maps the two-letter code written by AsXmlNode back to a justification; any
                     // unknown code gives CenterCenter.
                     switch (xAttrib.Value)
                        {
                        case "LB":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationLeftBottom;
                           break;
                        case "LC":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationLeftCenter;
                           break;
                        case "LT":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationLeftTop;
                           break;
                        case "CB":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationCenterBottom;
                           break;
                        case "CC":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationCenterCenter;
                           break;
                        case "CT":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationCenterTop;
                           break;
                        case "RB":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationRightBottom;
                           break;
                        case "RC":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationRightCenter;
                           break;
                        case "RT":
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationRightTop;
                           break;
                        default:
                           TextJustLocal = BE.MsdTextJustification.msdTextJustificationCenterCenter;
                           break;
                        }
                     }
                  }
               }

            // The result is rebuilt through the eight-argument constructor, so "-1" values become
            // "ByLevel". Text values, and the text flag, are kept only when a font name was read.
            Symbology = new Symbology(levelName, colorName, lineStyleName, lineWeightName, FontNameLocal, TextHeightLocal, TextWidthLocal, TextJustLocal);
            // Assigning the name sends the text style key-in. A non-empty name whose style is
            // found overrides the font, size and justification just parsed with those of the
            // style.
            Symbology.TextStyleName = textStyleName;
            }
         catch
            {
            // Any exception while reading makes the method return null, so callers must check the
            // result.
            Symbology = null;
            }
         return Symbology;
         }
      /// <summary>
      /// Create an XML Node from a symbology
      /// </summary>
      public System.Xml.XmlNode AsXmlNode(string NodeName, ref System.Xml.XmlDocument xmlDoc)
         {
         // Builds the node without attaching it; the caller must append it to the document.
         System.Xml.XmlNode SymbologyNode = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, NodeName, null);
         System.Xml.XmlAttribute xAttrib;
         xAttrib = xmlDoc.CreateAttribute("levelName");
         // The four basic attributes are always written, with "ByLevel" stored as that literal
         // text.
         xAttrib.Value = LevelName;
         SymbologyNode.Attributes.Append(xAttrib);
         xAttrib = xmlDoc.CreateAttribute("colorName");
         xAttrib.Value = ColorName;
         SymbologyNode.Attributes.Append(xAttrib);
         xAttrib = xmlDoc.CreateAttribute("lineStyleName");
         xAttrib.Value = LineStyleName;
         SymbologyNode.Attributes.Append(xAttrib);
         xAttrib = xmlDoc.CreateAttribute("lineWeightName");
         xAttrib.Value = LineWeightName;
         SymbologyNode.Attributes.Append(xAttrib);
         // Text attributes are written only for a symbology flagged for text, in the same names
         // FromXmlNode reads.
         if (_IsForText)
            {
            xAttrib = xmlDoc.CreateAttribute("textStyle");
            xAttrib.Value = _TextStyleName;
            SymbologyNode.Attributes.Append(xAttrib);
            xAttrib = xmlDoc.CreateAttribute("fontName");
            xAttrib.Value = FontName;
            SymbologyNode.Attributes.Append(xAttrib);
            xAttrib = xmlDoc.CreateAttribute("textHeight");
            // Formats with two decimals: 2.5 becomes "2.50" and 0.125 rounds to "0.13", so finer
            // sizes do not round-trip exactly.
            xAttrib.Value = TextHeight.ToString("#0.00");
            SymbologyNode.Attributes.Append(xAttrib);
            xAttrib = xmlDoc.CreateAttribute("textWidth");
            xAttrib.Value = TextWidth.ToString("#0.00");
            SymbologyNode.Attributes.Append(xAttrib);
            string TextJustString = "CC";
            // Reverse of the mapping in FromXmlNode; any other justification is written as "CC".
            switch (TextJust)
               {
               case BE.MsdTextJustification.msdTextJustificationLeftTop:
                  TextJustString = "LT";
                  break;
               case BE.MsdTextJustification.msdTextJustificationLeftCenter:
                  TextJustString = "LC";
                  break;
               case BE.MsdTextJustification.msdTextJustificationLeftBottom:
                  TextJustString = "LB";
                  break;
               case BE.MsdTextJustification.msdTextJustificationCenterTop:
                  TextJustString = "CT";
                  break;
               case BE.MsdTextJustification.msdTextJustificationCenterCenter:
                  TextJustString = "CC";
                  break;
               case BE.MsdTextJustification.msdTextJustificationCenterBottom:
                  TextJustString = "CB";
                  break;
               case BE.MsdTextJustification.msdTextJustificationRightTop:
                  TextJustString = "RT";
                  break;
               case BE.MsdTextJustification.msdTextJustificationRightCenter:
                  TextJustString = "RC";
                  break;
               case BE.MsdTextJustification.msdTextJustificationRightBottom:
                  TextJustString = "RB";
                  break;
               default:
                  TextJustString = "CC";
                  break;
               }
            xAttrib = xmlDoc.CreateAttribute("textJustification");
            xAttrib.Value = TextJustString;
            SymbologyNode.Attributes.Append(xAttrib);
            }
         return SymbologyNode;
         }

      public override string ToString()
         {
         // A short label, for example "LV:Curb CO:ByLevel LS:0 LW:3"; text settings are not
         // included.
         return "LV:" + LevelName + " CO:" + ColorName + " LS:" + LineStyleName + " LW:" + LineWeightName;
         }

      /// <summary>
      /// Clone this syymbology and return the clone 
      /// </summary>
      public Symbology Clone()
         {
         // Copies through the eight-argument constructor, so the clone is marked for text only
         // when FontName is non-empty.
         Symbology NewSymbology = new Symbology(LevelName, ColorName, LineStyleName, LineWeightName, FontName, TextHeight, TextWidth, TextJust);
         // Reassigning the style name sends the key-in again and can refresh the clone's text
         // fields from that style.
         NewSymbology.TextStyleName = TextStyleName;
         return NewSymbology;
         }

      /// <summary>
      /// Return the matching MicroStation level object from the active DesignFile
      /// </summary>
      public BE.Level Level()
         {
         BE.Level activeLevel = null;
         // An empty name falls back to the active level.
         if (LevelName == "")
            {
            activeLevel = SyncXSAddIn.ComApp.ActiveSettings.Level;
            }
         else
            {
            try
               {
               // If the named level is not found, or the lookup throws, the active level is
               // returned instead, so the result is not the requested level in those cases.
               activeLevel = SyncXSAddIn.ComApp.ActiveDesignFile.Levels.Find(LevelName, null);
               if (activeLevel == null)
                  activeLevel = SyncXSAddIn.ComApp.ActiveSettings.Level;
               }
            catch
               {
               activeLevel = SyncXSAddIn.ComApp.ActiveSettings.Level;
               }
            }
         return activeLevel;
         }

      /// <summary>
      /// Return the matching MicroStation color from the active DesignFile
      /// </summary>
      public int Color()
         {
         // "ByLevel" or "-1" map to -1.
         if (ColorName == "ByLevel" || ColorName == "-1")
            {
            return -1;
            }
         else
            {
            int ColorIndex = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.Color;
            // A numeric value from -1 to 255 is returned as is. Anything outside that range, or
            // not a number, gives the active color. Example: "12" returns 12, while "300" or "red"
            // return the active color.
            if (int.TryParse(ColorName, out ColorIndex))
               {
               if (ColorIndex < -1 || ColorIndex > 255)
                  {
                  return SyncXSAddIn.ComApp.ActiveSettings.Color;
                  }
               else
                  {
                  return ColorIndex;
                  }
               }
            else
               {
               return SyncXSAddIn.ComApp.ActiveSettings.Color;
               }
            }
         }

      /// <summary>
      /// Return the matching MicroStation line style from the active DesignFile
      /// </summary>
      public BE.LineStyle LineStyle()
         {
         BE.LineStyle activeLineStyle = null;
         if (LineStyleName == "ByLevel" || LineStyleName == "-1")
            {
            // "ByLevel" or "-1" use MicroStation's by-level line style.
            activeLineStyle = SyncXSAddIn.ComApp.ByLevelLineStyle();
            }
         else
            {
            try
               {
               // A lookup that throws is ignored and, like a lookup that finds nothing, falls
               // through to the active line style below.
               activeLineStyle = SyncXSAddIn.ComApp.ActiveDesignFile.LineStyles.Find(LineStyleName, null);
               }
            catch
               {
               }
            }
         if (activeLineStyle == null)
            {
            activeLineStyle = SyncXSAddIn.ComApp.ActiveSettings.LineStyle;
            }
         return activeLineStyle;
         }

      /// <summary>
      /// Return the matching MicroStation line weight from the active DesignFile
      /// </summary>
      public int LineWeight()
         {
         // Same rules as Color(): "ByLevel" or "-1" give -1, numbers from -1 to 255 pass through,
         // and anything else gives the active weight.
         if (LineWeightName == "ByLevel" || LineWeightName == "-1")
            {
            return -1;
            }
         else
            {
            int lineWeight = Bentley.MicroStation.InteropServices.Utilities.ComApp.ActiveSettings.LineWeight;
            if (int.TryParse(LineWeightName, out lineWeight))
               {
               if (lineWeight < -1 || lineWeight > 255)
                  {
                  return SyncXSAddIn.ComApp.ActiveSettings.LineWeight;
                  }
               else
                  {
                  return lineWeight;
                  }
               }
            else
               {
               return SyncXSAddIn.ComApp.ActiveSettings.LineWeight;
               }

            }
         }
      /// <summary>
      /// Return the matching MicroStation font from the active DesignFile
      /// </summary>
      public BE.Font Font()
         {
         BE.Font foundFont = null;
         try
            {
            // Only TrueType fonts are searched. If none matches, the active text style's font is
            // used. If the lookup throws, the result is null.
            foundFont = SyncXSAddIn.ComApp.ActiveDesignFile.Fonts.Find(BE.MsdFontType.msdFontTypeTrueType, FontName, null);
            if (foundFont == null)
               {
               foundFont = SyncXSAddIn.ComApp.ActiveSettings.TextStyle.Font;
               }
            }
         catch
            {
            }
         return foundFont;
         }

      /// <summary>
      /// Update a MicroStation element with the settings from this symbology
      /// </summary>
      public int SetToElement(ref Bentley.Interop.MicroStationDGN.Element Element)
         {
         // Returns 0 on success and 1 if any step throws. Properties set before the failure stay
         // on the element.
         int retVal = 0;
         try
            {
            // Level, color, line style and weight are resolved through the methods above, so
            // unknown names take the active settings.
            Element.let_Level(Level());
            Element.Color = Color();
            Element.let_LineStyle(LineStyle());
            Element.LineWeight = LineWeight();
            // Text properties are applied only to text elements; other element types ignore the
            // text fields.
            if (Element.IsTextElement())
               {
               Element.AsTextElement().TextStyle.Font = Font();
               Element.AsTextElement().TextStyle.Height = TextHeight;
               Element.AsTextElement().TextStyle.Width = TextWidth;
               Element.AsTextElement().TextStyle.Justification = TextJust;
               }

            }
         catch
            {
            retVal = 1;
            }
         return retVal;
         }
      /// <summary>
      /// Set the settings defined in this symbology to the active settings
      /// </summary>
      public void SetActive()
         {
         try
            {
            // Each setting is applied only when its name is non-empty, so an empty field leaves
            // the active value unchanged.
            if (LevelName != "")
               SyncXSAddIn.ComApp.ActiveSettings.let_Level(Level());
            if (ColorName != "")
               SyncXSAddIn.ComApp.ActiveSettings.Color = Color();
            if (LineStyleName != "")
               SyncXSAddIn.ComApp.ActiveSettings.let_LineStyle(LineStyle());
            if (LineWeightName != "")
               SyncXSAddIn.ComApp.ActiveSettings.LineWeight = LineWeight();
            // Text settings are applied only when a font name is set. The font is changed only if
            // it is found, but height, width and justification are always written.
            if (!string.IsNullOrEmpty(FontName))
               {
               BE.Font foundFont = Font();
               if (foundFont != null)
                  {
                  SyncXSAddIn.ComApp.ActiveSettings.TextStyle.let_Font(foundFont);
                  }
               SyncXSAddIn.ComApp.ActiveSettings.TextStyle.Height = TextHeight;
               SyncXSAddIn.ComApp.ActiveSettings.TextStyle.Width = TextWidth;
               SyncXSAddIn.ComApp.ActiveSettings.TextStyle.Justification = TextJust;
               }
            }
         catch (Exception ex)
            {
            // Errors are shown to the user in a message box and not rethrown, so the caller cannot
            // tell that the settings were only partly applied.
            MessageBox.Show("Error setting the active settings: " + ex.Message, "Set Active Symbology", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

         }
      #endregion
   }
   #endregion
   #endregion
   }
