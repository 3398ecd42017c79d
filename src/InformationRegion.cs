/*
 * Region for a flight information area identified by an Id of identifier, address and FIR/UIR
 * type; its Name joins the three with underscores.
 */
using System;
using System.Collections.Generic;


public class InformationRegion : Region
{
    [Flags]
    public enum RegionType
    {
        Unknown = 0,

        FIR = (1 << 0),
        UIR = (1 << 1),

        /// <summary>
        /// Values are FIR 1, UIR 2 and Both 3; because Both is named, ToString prints "Both" rather
        /// than "FIR, UIR".
        /// </summary>
        Both = (FIR) | (UIR)
    }

    public struct Id
    {
        public readonly string Identifier;
        public readonly string Address;
        public readonly RegionType Type;


        public Id(string identifier, string address, RegionType type)
        {
            Identifier = identifier;
            Address = address;
            Type = type;
        }
        public override string ToString() => Identifier + "_" + Address + "_" + Type;
    }


    public readonly Id Identifier;

    public override string Name => Identifier.ToString();


    public InformationRegion(Id id, IEnumerable<WorldCoordinate> bounds, IEnumerable<FrequencyCenter> frequencyCenters) : base(bounds, frequencyCenters) { Identifier = id; }
}
