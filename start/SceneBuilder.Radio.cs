/*
 * Builds one controller prefab per radio frequency and gives it its task assets: its own tasks,
 * plus those it runs as a proxy for positions its airport lacks. The Controllers table drives the
 * loop in ConfigureRadio, which also registers each controller with the frequency manager.
 * Afterwards the player's action controller is added and the ATC window's say-it button is placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AICommunicationSystem;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Radio: a controller prefab per frequency with its task assets, and the ATC window's typed call.</summary>
public static partial class SceneBuilder
{
    /// <summary>
    /// Every controller that is given tasks gets these after its own; the Center controller gets
    /// them without the wind check.
    /// </summary>
    private static readonly Type[] GeneralTasks =
    {
        typeof(NotRecognizedRequestListener), typeof(RadioCheckRequestListener), typeof(WindCheckRequestListener),
        typeof(ExtrasRequestListener), typeof(AircraftPirepListener), typeof(FlightChangeRequestListener), typeof(AtisUpdateHandler),
    };
    private static readonly Type[] ClearanceTasks = { typeof(IfrCleranceRequestListener) };
    private static readonly Type[] GroundTasks =
        { typeof(GroundPushbackRequestHandlerListener), typeof(GroundTaxiDepartureRequestsListener), typeof(GroundTaxiArrivalRequestsListener), typeof(GroundRunwayCrossingClerance), typeof(GroundTowerHandoff) };
    private static readonly Type[] TowerTasks = { typeof(TowerRequestsListener), typeof(TowerTakeoffHandler) };
    private static readonly Type[] EnrouteTasks =
    {
        typeof(AircraftDescentHandlerListener), typeof(CenterRadarContact), typeof(CenterClimbHandler), typeof(AircraftVectoringHandler),
        typeof(AircraftSpeedHandler), typeof(AircraftOffCourseHandlerListener), typeof(AircraftPathHandler),
    };
    /// <summary>
    /// Approach and departure share these: four tasks of their own followed by the seven en-route
    /// tasks, eleven in all.
    /// </summary>
    private static readonly Type[] ApproachTasks =
        new[] { typeof(ApproachDepartureWithYouListener), typeof(AircraftApproachHandler), typeof(AircraftGoAroundHandler), typeof(ApproachDepartureCenterHandoff) }.Concat(EnrouteTasks).ToArray();

    // The tasks of each frequency's controller, and the tasks it takes on for a position its airport lacks.
    private static readonly (Frequency frequency, Type[] tasks, (Frequency, Type[])[] proxies)[] Controllers =
    {
        (Frequency.ATIS, Type.EmptyTypes, new (Frequency, Type[])[0]),
        (Frequency.UNICOM, Type.EmptyTypes, new (Frequency, Type[])[0]),
        (Frequency.Clearance, ClearanceTasks, new (Frequency, Type[])[0]),
        (Frequency.Ground, GroundTasks, new[] { (Frequency.Clearance, ClearanceTasks) }),
        (Frequency.Tower, TowerTasks, new[] { (Frequency.Clearance, ClearanceTasks), (Frequency.Ground, GroundTasks) }),
        (Frequency.ApproachDeparture, ApproachTasks, new[] { (Frequency.Clearance, ClearanceTasks), (Frequency.Ground, GroundTasks), (Frequency.Tower, TowerTasks) }),
        (Frequency.Departure, ApproachTasks, new[] { (Frequency.Tower, TowerTasks) }),
        (Frequency.Approach, ApproachTasks, new[] { (Frequency.Tower, TowerTasks) }),
        (Frequency.Center, new[] { typeof(CenterWithYouListener), typeof(CenterHandoff), typeof(IfrCleranceRequestListener) }.Concat(EnrouteTasks).ToArray(), new (Frequency, Type[])[0]),
    };

    static partial void ConfigureRadio(Scene scene)
    {
        var manager = scene.Get<FrequencyManagement.FrequencyManager>();
        var list = (List<FrequencyManagement.FrequencyManager.ControllerFrequency>)FieldValue(manager, "controllerAIs");
        // Each task type resolves to the asset of that type whose name is the type's name.
        List<AITaskBase> Tasks(IEnumerable<Type> types) => types.Select(t => (AITaskBase)Asset(t, t.Name)).ToList();
        foreach (var (frequency, tasks, proxies) in Controllers)
        {
            // Prefab names join controllerAI and the frequency, for example controllerAITower.
            var controller = (ControllerAI)Prefab(typeof(ControllerAI), "controllerAI" + frequency);
            Object.DestroyImmediate(controller.GetComponent<Aircraft>()); // set at run time, not in the prefab
            // The state machine starts with no communicating aircraft.
            SetField(controller.StateMachine, "CommunicatingAircraft", null);
            // Only the ATIS controller keeps its AtisSpeechEngine reference.
            if (frequency != Frequency.ATIS) SetField(controller, "AtisSpeechEngine", null);
            // A centre has no airport to give the wind of.
            if (frequency != Frequency.ATIS && frequency != Frequency.UNICOM)
                SetField(controller, "aiTasks", Tasks(tasks.Concat(GeneralTasks.Where(t => frequency != Frequency.Center || t != typeof(WindCheckRequestListener)))));
            // Every controller gets a proxyTaskGroups list, which is empty where there are no
            // proxies. Tower, for example, gets a Clearance group and a Ground group.
            SetField(controller, "proxyTaskGroups", proxies.Select(p => new ProxyGroup { frequency = p.Item1, proxyTasks = Tasks(p.Item2) }).ToList());
            // Controllers are registered with the frequency manager in table order.
            list.Add(new FrequencyManagement.FrequencyManager.ControllerFrequency(frequency, controller));
        }

        // The player aircraft prefab carries the controller of its spoken and typed requests.
        var player = (PlayerAircraft)FieldValue(scene.Get<ObjectLoader>(), "playerAircraftPrefab");
        Wire(player.gameObject.AddComponent<PlayerActionController>(), player.gameObject, true);

        // The ATC window's text box and its "say it" button.
        var windows = (Michsky.MUIP.WindowManager)FieldValue(scene.Get<UI.MainInterface>(), "windowManger");
        var sayIt = new GameObject(nameof(UI.SayItButton));
        // The button is parented to the ATC window, found by its name.
        sayIt.transform.SetParent(windows.windows.Find(w => w.windowName == UI.MainInterface.windowNameAtc).windowObject.transform, false);
        AddSceneComponent(typeof(UI.SayItButton), sayIt);
        Wire(scene.Get<UI.SayItButton>(), sayIt, false);
    }
}
