/*
 * Pairs an address string with an untyped suggestion object.
 */
using System;
namespace XLabs.Forms.Controls
{
    public class HelperList
    {
        public string Address { get; set; }
        public Object SuggestionObject { get; set; }
    }
}
