/*
 * Pairs a display description with an integer value; the constructor sets both once, and they are
 * read-only afterwards.
 */
using System;

namespace Wrench.API.WinUI3.Models
{
    public class EnumDescriptionValue
    {

        public EnumDescriptionValue(String description, int value)
        {
            Description = description; Value = value;
        }
        public String Description
        {
            get; private set;
        }

        public int Value
        {
            get; private set;
        }
    }
}
