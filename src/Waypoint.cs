using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public struct Waypoint
{
    /// <summary>
    /// Holds the default struct value: an empty Guid, null names, zero restriction values and None
    /// restriction types.
    /// </summary>
    public static Waypoint invalidWaypoint;
    public const int noRestrictionFlag = -1;
    
    public enum SpeedRestriction
    {
        None, At, AtAbove, AtBelow
    }
    
    public enum AltitudeRestriction
    {
        None,
        AboveLower,
        BelowLower,
        AtLower,
        WithinUpperLower,
        AboveUpper,
    }

    public System.Guid instanceId;
    private string _nameId;
    private string _nameSpoken;
    
    [Space]
    public bool isProcedure; // either departure or arrival procedure
    public bool isInFlightPlan;
    public bool isTerminus;
    public bool isGoAround;
    public bool isRoute;
    public bool isSid;
    public bool isStar;
    public bool isApproach;
    public bool isTodClamp;
    // If this waypoint is the last on this procedure description path
    public bool isFinal;
    
    // Means the procedure specifies that this waypoint should be ignored and that ATC is free to send the flight 
    // direct to whatever comes next.
    public bool isPastIfOrIaf;
    public bool isDepartureVector;
    public bool isVectorBetweenLegs;
    
    // TrafficTracking is an internal device for controlling AI aircraft routing.
    public bool isTrafficTrackingWaypoint;
    
    [Space]
    public bool isVor;
    public bool isIF;
    public bool isIAF;
    public bool isRunway;
    public bool isAlignedToLocalizer;
    
    [Space]
    public bool excludeFromAITrafficSpline;
    
    [HideInInspector] public int sequenceIndex;
    
    [HideInInspector] public string fixType;
    [HideInInspector] public string transitionIdentifier;
    [HideInInspector] public string legType;
    // Describes the role of this waypoint in the terminal procedure sequence
    [HideInInspector] public string descriptionCode;
    
    [Space]
    public int speedRestriction;
    public SpeedRestriction speedRestrictionType;
    
    // The altitude this flight is planned to be at when this waypoint is reached.
    public int plannedAlt;
    public int groundElevation;
    public int altRestrictionUpper;
    public int altRestrictionLower;
    public AltitudeRestriction altitudeRestrictionType;
    
    [Space]
    public WorldPosition worldPos;
    
    public string nameId
    {
        private set => _nameId = value;
        // A readonly getter can be called on a readonly instance without a defensive copy of the
        // struct.
        readonly get => _nameId;
    }

    /// <summary>
    /// Called "Spoken" because it's intended to be improved by using AIRAC voice waypoint files.
    /// </summary>
    public string nameSpoken => string.IsNullOrEmpty(_nameSpoken) ? nameId : _nameSpoken;
    
    /// <summary>
    /// Only the type is checked. The bounds stay -1 when no restriction is set.
    /// </summary>
    public bool HasAltRestriction => altitudeRestrictionType != AltitudeRestriction.None;
    public bool HasSpeedRestriction => speedRestrictionType != SpeedRestriction.None;

    /// <summary>
    /// Chaining runs the base constructor first, so plannedAlt is the only field this overload
    /// changes.
    /// </summary>
    public Waypoint(WorldPosition worldPos, bool isInFlightPlan, int plannedAlt) : this(worldPos, isInFlightPlan)
    {
        this.plannedAlt = plannedAlt;
    }

    public Waypoint(WorldPosition worldPos, bool isInFlightPlan)
    {
        // Assigning default first lets a struct constructor leave any field unset; every flag
        // starts false and both names start null.
        this = default(Waypoint);
        this.worldPos = worldPos;
        this.isInFlightPlan = isInFlightPlan;
        // noRestrictionFlag marks "no value" and goes with the None restriction type. Callers
        // should test HasSpeedRestriction or HasAltRestriction rather than the number.
        speedRestriction = noRestrictionFlag;
        speedRestrictionType = SpeedRestriction.None;
        altRestrictionUpper = noRestrictionFlag;
        altRestrictionLower = noRestrictionFlag;
        altitudeRestrictionType = AltitudeRestriction.None;
        this.instanceId = ObjectUtilities.GenerateUniqueID();
    }
    
    public void SetName(string nameId, string nameSpoken, CommonData commonData)
    {
        this.nameId = nameId;
        if (string.IsNullOrEmpty(nameSpoken))
        {
            nameSpoken = nameId;
        }
        // nameId must be set before this call, because the converter receives this waypoint and
        // reads its fields as they are now. A table pronunciation wins; otherwise the caller's
        // spoken name is kept.
        string converted = WordConverter.ConvertWaypoint(this, commonData);
        _nameSpoken = converted != nameId ? converted : nameSpoken;
    }

    public void SetVectorName(string vectorName, int index)
    {
        // For example, vectorName "ABC" and index 2 give "Vector_ABC_2". The same text is used as
        // the spoken name.
        string result = $"Vector_{vectorName}_{index}";
        nameId = result;
        _nameSpoken = result;
    }
}
