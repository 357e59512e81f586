using System;
using RENVITIX.Common.Model;

namespace DUService.Database
{
    /// <summary>
    /// <c>DUSProductAndSectionGuid</c> is a class that represents the binding between a <c>DUSProduct</c> and a section.
    /// </summary>
    public class DUSProductAndSectionGuid
    {
        /// <summary>
        /// Gets or sets the guid of the associated section.
        /// </summary>
        /// <value>The guid of the associated section.</value>
        public Guid SectionGuid { get; set; }

        /// <summary>
        /// Gets or sets the associated <c>DUSProduct</c>.
        /// </summary>
        /// <value>The associated <c>DUSProduct</c>.</value>
        public DUSProduct DUSProduct1 { get; set; }
    }
}
