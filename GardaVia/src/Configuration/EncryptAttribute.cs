/*
 * A marker attribute with no members, used on properties only.
 */
using System;

namespace GardaVia.Configuration
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptAttribute : Attribute
    {
    }
}
