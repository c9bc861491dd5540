using System;
using System.Collections.Generic;

namespace Comms
{
  /// <summary> Generic list of clocks which checks for duplicates on "Add" and updates the existing entry with the provided object.
  /// </summary> 
  internal class ClockConnectionInfoList : List<ClockConnectionInfo>
  {
    public ClockConnectionInfoList() 
    { 
    }


    /// <summary> Add an item taking care of duplicates which will then be updated.  
    /// Otherwise a new entry will be added.
    /// </summary>
    /// <param name="clockConnectionInfo">Object to check for duplicate, update or add.</param>
    /// <returns>Object which was updated, added.</returns>
    public ClockConnectionInfo AddUnique(ClockConnectionInfo clockConnectionInfo)
    {
      ClockConnectionInfo cci = null;

      // A duplicate is an entry whose CompareTo gives 0; only the first match is used, or null if
      // none.
      cci = this.Find(x => (x.CompareTo(clockConnectionInfo) == 0));

      if (cci != null)
      {
        // The existing entry is updated in place, keeping its position.
        cci.update(clockConnectionInfo);
        return cci;
      }

      Add(clockConnectionInfo);

      return clockConnectionInfo;
    }


    /// <summary>  Merge a given list of clocks into this one, checking for duplicates.
    /// </summary>
    /// <param name="other">List of clocks to merge into this one.</param>
    /// <returns>Number of clocks which were newly added.</returns>
    public int Merge(ClockConnectionInfoList other)
    {
      int count = 0;

      // A null list adds nothing and returns 0.
      if (other != null )
      {
        foreach(ClockConnectionInfo cci in other)
        {
          // Only an appended clock comes back as the same reference; an update returns the
          // existing entry, so this counts new clocks.
          if (AddUnique(cci) == cci )
          {
            count++;
          }
        }
      }

      return count;
    }
  }
}
