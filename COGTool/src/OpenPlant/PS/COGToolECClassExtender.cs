using System.Collections.Generic;

namespace Bentley.OpenPlant.PS.COGToolECClassExtender
{
    /// <summary>
    /// Relationship class names that GetReferences keeps (ONE) or skips (MANY); empty until a caller
    /// fills them.
    /// </summary>
    public static class COGToolECClassExtender
    {
        public static List<string> InclusiveClasses = new List<string>();
        public static List<string> ExclusiveClasses = new List<string>();
    }
}
