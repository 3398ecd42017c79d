/*
 * Tells all aircraft that a new ATIS information letter is current, together with the altimeter
 * part of the airport's METAR. It also adds an info box item marked additive. The letter comes
 * from the airport's ATIS index into the phonetic alphabet, and the phraseology follows the
 * airport's region.
 */
using System.Linq;

namespace AICommunicationSystem
{
    public class NewAtisCycleBroadcastScript : ScriptGenerator
    {
        public NewAtisCycleBroadcastScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) 
            : base(targetAircraft, controllerAI, isProxy)
        {
        }
    
        public override Script GenerateScript()
        {
            //script 
            Script script = new Script(OnScriptComplete);

            //references
            Airport airport = ControllerAI.Airport;
            Phraseology phraseology = ControllerAI.Airport.region;
            
            //phonetic alphabet
            int index = airport.atisInformationIndex;
            // ElementAt takes the entry at that position in the alphabet's enumeration order and
            // throws if the index is out of range. The written form keeps only the first
            // character, so "Bravo" is shown as "B" and spoken in full.
            string phonetic = ControllerAI.CommonData.PhoneticAlphabet.Alphabet.ElementAt(index).Value;
            string phonetic1 = phonetic[0].ToString();
            
            //get the metar
            var metarText = StringUtilities.ReturnAltimeterParsed(airport.metar, phraseology).Item2;
            
            //transmission
            atcComm = script.NewAtcCommunication();
            // Item2 of the altimeter parse supplies the METAR text and speech used here; Item1 is
            // not used.
            atcComm.transmission.NewPhrase($"All aircraft be advised information {phonetic1} now current, {metarText.text}.", 
                                           $"All aircraft be advised information {phonetic} now current, {metarText.speak}.");
            atcComm.infoBoxItemData.NewInfoBoxItem("ATIS Current", phonetic1);
            // The item is marked additive instead of being added on its own.
            atcComm.infoBoxItemData.additive = true;
            
            return script;
        }
    }
}
