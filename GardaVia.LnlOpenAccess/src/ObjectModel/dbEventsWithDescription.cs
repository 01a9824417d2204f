/*
 * A class with no members beyond an empty parameterless constructor.
 */
using GardaVia.Attributes;

namespace GardaVia.LnlOpenAccess.ObjectModel
{
    class dbEventsWithDescription
    {
        public dbEventsWithDescription()
        {
        }

    }
}
