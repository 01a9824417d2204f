/*
 * Same members in the same order as SourceDataType, so the numeric values line up.
 */
using System;

namespace GardaVia.Configuration
{
    public enum SourceDataTypes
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
