/*
 * Keeps one shared list of FlightSpline instances, which can be added, removed one at a time, or
 * cleared together.
 */
using System.Collections.Generic;

public class FlightSplineDB : Singleton<FlightSplineDB> {
    List<FlightSpline> splines = new List<FlightSpline>();

    public void AddSpline(FlightSpline spline) {
        splines.Add(spline);
    }

    public void RemoveSpline(FlightSpline spline) {
        splines.Remove(spline);
    }

    public void Clear() {
        splines.Clear();
    }
}
