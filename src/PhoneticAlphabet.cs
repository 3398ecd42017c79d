/*
 * Maps letters to phonetic code words. The letter and code pairs are edited in the serialized
 * AlphabetData list. BuildDictionary copies them into the Alphabet dictionary on Awake and
 * OnValidate, because Unity does not serialize dictionaries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "TorriLio/Phonetic Alphabet Asset")]
public class PhoneticAlphabet : ScriptableObject
{
    [field: SerializeField] public List<AlphabetPairs> AlphabetData { get; private set; } = new List<AlphabetPairs>();

    public Dictionary<string, string> Alphabet { get; private set; } = new Dictionary<string, string>();

    private void CopyData()
    {
        foreach (var pair in AlphabetData)
        {
            AlphabetData.Add(pair);
        }
    }

    [Serializable]
    public struct AlphabetPairs
    {
        public string letter;
        public string code;
    }

    private void Awake()
    {
        BuildDictionary();
    }

    private void OnValidate()
    {
        BuildDictionary();
    }

    /// <summary>
    /// Creates a dictionary based on the phonetic alphabet entered by the user
    /// </summary>
    private void BuildDictionary()
    {
        // Clearing first lets OnValidate rebuild after every edit. Dictionary.Add throws if two
        // pairs share a letter, and lookups are case-sensitive.
        Alphabet.Clear();

        foreach (var pair in AlphabetData)
        {
            Alphabet.Add(pair.letter, pair.code);
        }

    }
}
