/*
 * Stores both engine rotation readings on every call, but latches EngineStarted only once,
 * returning true only on the first call where the readings are not both zero.
 */
using System;
using UnityEngine;

[Serializable]
public class EngineData
{
    public int Nodal1;
    public int Nodal2;
    public bool EngineStarted { get; private set; }

    public EngineData()
    {
        Nodal1 = 0;
        Nodal2 = 0;
        EngineStarted = false;
    }

    public bool SetEngineRotationData(int nodal1, int nodal2)
    {
        Nodal1 = nodal1;
        Nodal2 = nodal2;
        if (EngineStarted)
        {
            return false;
        }

        if (Nodal1 == 0 && Nodal2 == 0)
        {
            return false;
        }

        EngineStarted = true;
        return true;
    }
}
