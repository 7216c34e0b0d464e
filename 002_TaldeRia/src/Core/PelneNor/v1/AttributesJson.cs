/*
 * Wraps a settable collection of attribute items under one property.
 */
using TaldeRia.PribeNex;
using System.Collections.Generic;

namespace TaldeRia.Core.PelneNor.v1
{
    internal class AttributesJson
    {
        /// <summary>
        /// Stays null until assigned, because no default collection is created.
        /// </summary>
        public ICollection<PublicApiItemAttributeDto> Attributes { get; set; }
    }
}
