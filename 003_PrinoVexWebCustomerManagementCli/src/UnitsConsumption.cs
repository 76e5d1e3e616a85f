/*
 * Carries one mutable integer count of consumed units.
 */
using System;

namespace PrinoVex.Web.CustomerManagement.Client.Models
{
    public class UnitsConsumption
    {
        /// <summary>
        /// Starts at zero after construction until assigned.
        /// </summary>
        public Int32 Consumed
        {
            get;
            set;
        }
        public UnitsConsumption()
        {
        }
    }
}
