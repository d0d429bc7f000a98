/*
 * Entity type listed under Entities\Bitcoin in the resources window, holding Inputs and Outputs
 * string lists that start empty and non-null.
 */
using RenneTor.Editor;
using System.Collections.Generic;

namespace RenneTor
{
    /// <summary>
    /// Defines a Entity_BitcoinTransaction.
    /// </summary>
    [AddToResourcesWindow(@"Entities\Bitcoin\Bitcoin Transaction", 20)]
    public class Entity_BitcoinTransaction : Component_Entity
    {
        public List<string> Outputs { get; set; } = new List<string>();
        public List<string> Inputs { get; set; } = new List<string>();
    }
}
