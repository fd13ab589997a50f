/*
 * Declares two view-model data types: an immutable log module entry with a name, id and level, and
 * a mutable set of display flags with an other-station name.
 */
using Flex.Smoothlake.FlexLib;
using System.Runtime;

namespace SmartSDR.ViewModels
{
    public record RapidMLogModule
    {
        public RapidMLogModule(string Name, uint Id, uint Level)
        {
            this.Name = Name;
            this.Id = Id;
            this.Level = Level;
        }

        public string Name { get; init; }
        public uint Id { get; init; }
        public uint Level { get; init; }

        /// <summary>
        /// Allows positional unpacking, such as var (name, id, level) = module, in constructor
        /// order.
        /// </summary>
        public void Deconstruct(out string Name, out uint Id, out uint Level)
        {
            Name = this.Name;
            Id = this.Id;
            Level = this.Level;
        }
    }

    /// <summary>
    /// As a struct, assignment copies it, so setting a flag on a copy leaves the original
    /// unchanged.
    /// </summary>
    public struct MaestroDisplayOverride
    {
        public bool TunerPresent { get; set; }
        public bool AmplifierPresent { get; set; }
        public bool IsLicensedForMultiFlex { get; set; }
        public bool IsMultiFlexActive { get; set; }
        public bool APDControlsVisible { get; set; }
        public bool IsTXByOtherStation { get; set; }
        public bool IsWan { get; set; }
        public bool AmpTx { get; set; }
        public bool AmplifierOperate { get; set; }
        public string OtherTXStation { get; set; }
    }
}
