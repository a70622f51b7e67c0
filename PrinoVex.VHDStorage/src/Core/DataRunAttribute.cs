using System;
using System.Collections.Generic;
using System.Linq;

namespace PrinoVex.VHDStorage.Core
{
    /// <summary>
    /// One data run of a file, given in clusters. The starting cluster may be stored relative to
    /// the run before it, so runs have to be resolved in list order.
    /// </summary>
    public class DataRunAttribute
    {
        public long LogicalVCNOffsetInCluster { get; set; }

        public long VCNOffset { get; set; }

        public long LogicalClusterLength { get; set; }

        public long ClusterLength { get; set; }

        /// <summary>
        /// Child runs of this run, listed in the order they must be resolved.
        /// </summary>
        public List<DataRunAttribute> VHDDataRuns { get; set; }

        /// <summary>
        /// When this flag is set to 1, the value for LCN 
        /// is relative to the previous valid value;
        /// when set to 0, the value is absolute.
        /// </summary>
        public Operation OffsetRealtiveToPreviousOperation { get; set; }

        /// <summary>
        /// Type of Operation. Indicates LCN is relavtive or absolute.
        /// </summary>
        public enum Operation
        {
            /// <summary>
            /// This run's start is the previous run's resolved start plus the stored offset.
            /// </summary>
            realtiveAdd, //we need add with LCN of previous datarun to get actual LCN

            /// <summary>
            /// This run's start is the previous run's resolved start minus the stored offset.
            /// </summary>
            relativeMinus    // we need to substract from previous
        }
    }
}
