namespace GardaVia.PacsCmn.Attributes
{
    using System;

    /// <summary>
    /// A property the server fills but never accepts: it is not sent on add or modify.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReadOnlyField : Attribute
    {
    }

    /// <summary>
    /// Marks a class that models a hardware event of the server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LnlHardwareEvent : Attribute
    {
    }
}
