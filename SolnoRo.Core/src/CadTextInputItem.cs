/*
 * Describes one CAD text entity for the translator's JSON input; DataContractJsonSerializer writes
 * each member under its snake_case name in the given order. Strings default to "" and the three
 * point arrays to three zeros, so an item left unset still serializes with every key present.
 */
using System.Runtime.Serialization;

namespace SolnoRo.Core
{
    [DataContract]
    public sealed class CadTextInputItem
    {
        [DataMember(Name = "handle", Order = 1)]
        public string Handle { get; set; } = "";
        [DataMember(Name = "cad_type", Order = 2)]
        public string CadType { get; set; } = "TEXT";
        [DataMember(Name = "text", Order = 3)]
        public string Text { get; set; } = "";
        [DataMember(Name = "insert_point", Order = 4)]
        public double[] InsertPoint { get; set; } = new double[3];
        [DataMember(Name = "height", Order = 5)]
        public double Height { get; set; }
        [DataMember(Name = "rotation", Order = 6)]
        public double Rotation { get; set; }
        [DataMember(Name = "layer", Order = 7)]
        public string Layer { get; set; } = "";
        [DataMember(Name = "style", Order = 8)]
        public string Style { get; set; } = "";
        [DataMember(Name = "bbox_min", Order = 9)]
        public double[] BboxMin { get; set; } = new double[3];
        [DataMember(Name = "bbox_max", Order = 10)]
        public double[] BboxMax { get; set; } = new double[3];
    }
}
