/// <summary>
/// Declares four model choices, numbered 0 to 3 in declared order.
/// </summary>
public enum ElevenLabsModel{Legacy, MultiLingual, Turbo_v2, Turbo_v2_5}
