/*
 * Data types a source value may carry, numbered from zero in order.
 */
using System;

namespace GardaVia.Configuration
{
    public enum SourceDataType
    {
        String,
        Int32,
        Int64,
        Image,
        DateTime,
        Date,
        Boolean
    }
}
