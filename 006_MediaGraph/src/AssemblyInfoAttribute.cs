/*
 * Declares a marker attribute whose constructor ignores its string argument.
 */
using System;

namespace MediaGraph
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
