/*
 * EventManager runs timed random events, weather changes, disease and town fires. The constructor
 * builds four IncreasingProbability counters, restored from World.save when one exists, and a
 * fixed weather table. It then parses the event definitions, keeping Disease and TownFire apart
 * from the weighted pool of other events. Update runs on each World.me.cbUpdate. When a counter
 * fires, single-player applies the result at once, while multiplayer raises the request events for
 * networking code to act on. Save hands the live counters to the saved game.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

public class EventManager
{
    Event diseaseEvent;
    Event fireEvent;

    List<ProbabilityItem<Event>> randomEvents;

    public List<ProbabilityItem<Weather>> weatherProbabilities;

    IncreasingProbability factionEventCounter;
    IncreasingProbability diseaseCounter;
    IncreasingProbability weatherCounter;
    IncreasingProbability fireCounter;

    public EventManager(TextAsset eventDefines)
    {
        SavedGame data = World.save;

        factionEventCounter = new IncreasingProbability(10, 300f, 10f, 1020f);
        diseaseCounter = new IncreasingProbability(9, 240f, 10f, 360f);
        weatherCounter = new IncreasingProbability(15, 300f, 10f, 480f);
        fireCounter = new IncreasingProbability(14, 300f, 10f, 960f);
        // Restoring the saved counter state lets a loaded game keep its event timers rather than
        // starting them fresh.
        if (World.save != null)
        {
            factionEventCounter.TransferData(data.factionEventCounter);
            diseaseCounter.TransferData(data.diseaseCounter);
            weatherCounter.TransferData(data.weatherCounter);
            fireCounter.TransferData(data.fireCounter);
        }

        weatherProbabilities = new List<ProbabilityItem<Weather>>();
        // Clear is weighted 40, against 4 for Raining and 1 for Drought.
        WeightedProbability.AddNewProbability(weatherProbabilities, Weather.Clear, 40f);
        WeightedProbability.AddNewProbability(weatherProbabilities, Weather.Raining, 4f);
        WeightedProbability.AddNewProbability(weatherProbabilities, Weather.Drought, 1f);



        randomEvents = new List<ProbabilityItem<Event>>();
        // The first line is a header and is skipped. Each line holds name, chance and choices.
        // Choices are separated by '|', and each choice has seven ';' fields: name, ware, minimum
        // count, '+'-separated "operation weight" pairs, space-separated unit type numbers, a
        // neutral bool and a soldier trait.
        string[] lines = eventDefines.text.Split('\n');

        for (int i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i]))
                continue;
            string[] lineData = lines[i].Split(',');
            string name = lineData[0];


            // When the modifier is 0 or below, the line is skipped and diseaseEvent or fireEvent
            // stays null, which turns that event off in Update.
            if (name == "Disease" && World.me.DiseaseModifier() <= 0)
                continue;

            if (name == "TownFire" && World.me.FireModifier() <= 0)
                continue;




            // Parsed with the invariant culture, so '.' is the decimal separator whatever the
            // machine locale; a malformed value makes float.Parse throw.
            float chance = float.Parse(lineData[1], CultureInfo.InvariantCulture);

            List<Event.Choice> choices = new List<Event.Choice>();
            string[] choiceGroup = lineData[2].Split('|');
            for (int c = 0; c < choiceGroup.Length; c++)
            {
                string[] choiceText = choiceGroup[c].Split(';');
                // A choice without exactly seven fields is logged and dropped, and the event is
                // still built from the choices that remain.
                if (choiceText.Length == 7)
                {
                    string choicename = choiceText[0];
                    Ware stockpileItem;
                    // These TryParse calls ignore failure, which leaves the default ware, 0, false
                    // or the default trait in place.
                    System.Enum.TryParse(choiceText[1], out stockpileItem);
                    short minimumNumber;
                    short.TryParse(choiceText[2], out minimumNumber);
                    List<ProbabilityItem<string>> operations = new List<ProbabilityItem<string>>();
                    string[] operationslist = choiceText[3].Split('+');
                    for (int o = 0; o < operationslist.Length; o++)
                    {
                        if (!string.IsNullOrWhiteSpace(operationslist[o]))
                        {
                            string[] operationdata = operationslist[o].Split(' ');
                            // Each operation must be exactly a name and a weight separated by one
                            // space; anything else is logged and skipped.
                            if (operationdata.Length == 2)
                            {
                                WeightedProbability.AddNewProbability(operations, operationdata[0], float.Parse(operationdata[1], CultureInfo.InvariantCulture));
                            }
                            else
                                Debug.LogError($"{name}, choice {c}, item {o}");
                        }
                    }
                    int[] unitTypesNeeded = null;
                    string[] tempdata = choiceText[4].Split(' ');
                    // Splitting an empty field yields one empty string, so an empty field leaves
                    // unitTypesNeeded null. Entries that fail to parse stay 0 in the array.
                    if (tempdata.Length >= 1 && !string.IsNullOrWhiteSpace(tempdata[0]))
                    {
                        unitTypesNeeded = new int[tempdata.Length];
                        for (int t = 0; t < tempdata.Length; t++)
                        {
                            if (int.TryParse(tempdata[t], out int unitType))
                                unitTypesNeeded[t] = unitType;
                            else
                                Debug.LogError(choiceGroup[c] + " ||| " + tempdata[t]);
                        }
                    }
                    bool isNeutral;
                    bool.TryParse(choiceText[5], out isNeutral);
                    Character.Trait.Function soldierTraits;
                    System.Enum.TryParse(choiceText[6], out soldierTraits);
                    choices.Add(new Event.Choice(choicename, stockpileItem, minimumNumber, operations, unitTypesNeeded, isNeutral, soldierTraits));
                }
                else
                {
                    Debug.LogError($"{name}, choice {c}");
                }
            }

            Event newEvent = new Event(name, choices);
            // Disease and TownFire have their own counters, so their chance column is not used.
            if (name == "Disease")
                diseaseEvent = newEvent;
            else if (name == "TownFire")
                fireEvent = newEvent;
            else
                WeightedProbability.AddNewProbability(randomEvents, newEvent, chance);
        }


        World.me.cbUpdate += Update;
        World.me.cbOnGameSaved += Save;
    }

    void Update(float deltaTime)
    {
        // The Tutorial campaign suppresses faction events only; weather, disease and fire still
        // run.
        if (Campaign.currCampaign == null || Campaign.currCampaign.GetFileName() != "Tutorial")
        {
            if (factionEventCounter.Update(deltaTime))
            {
                if (!World.isMultiplayer)
                {
                    for (int i = 0; i < Faction.UsedFactions.Count; i++)
                    {
                        Faction f = Faction.UsedFactions[i];
                        if (TryGetRandomEventFor(f, out Event newEvent))
                        {
                            // Events with no choices are dropped. A one-choice event is triggered
                            // at once, and a multi-choice event is left on the faction as
                            // CurrentEvent until MakeChoice resolves it.
                            if (newEvent.choices.Count > 0)
                            {
                                if (newEvent.choices.Count <= 1)
                                {
                                    newEvent.choices[0].Initiliaze(f, out var d, out var e, out var g);
                                    newEvent.choices[0].Trigger(f, d, e, g);
                                }
                                else
                                    f.CurrentEvent = newEvent;
                            }
                        }
                    }
                }
                else if (requestMadeChoice != null)
                {
                    for (int i = 0; i < Faction.UsedFactions.Count; i++)
                    {
                        Faction f = Faction.UsedFactions[i];
                        if (TryGetRandomEventFor(f, out Event newEvent))
                        {
                            requestCreateNewEvent(f, newEvent);
                        }
                    }
                }
            }
        }

        if (weatherCounter.Update(deltaTime))
        {
            if (!World.isMultiplayer)
            {
                World.me.Weather = WeightedProbability.GetRandomItem(weatherProbabilities);
            }
            else
                requestChangeWeather?.Invoke();
        }


        // The disease timer advances by deltaTime scaled by DiseaseModifier, so a modifier of 2
        // makes it count time twice as fast. When it fires, every used faction gets the first
        // choice applied and a cbNotify call.
        if (diseaseEvent != null && diseaseCounter.Update(deltaTime * World.me.DiseaseModifier()))
        {
            if (!World.isMultiplayer)
            {
                for (int i = 0; i < Faction.UsedFactions.Count; i++)
                {
                    Faction f = Faction.UsedFactions[i];
                    diseaseEvent.choices[0].Initiliaze(f, out var d, out var e, out var g);
                    diseaseEvent.choices[0].Trigger(f, d, e, g);

                    cbNotify?.Invoke(f, diseaseEvent);
                }
            }
            else
            {
                for (int i = 0; i < Faction.UsedFactions.Count; i++)
                {
                    requestCreateNewEvent?.Invoke(Faction.UsedFactions[i], diseaseEvent);
                }
            }
        }

        // Fire follows the same pattern as disease, scaled by FireModifier.
        if (fireEvent != null && fireCounter.Update(deltaTime * World.me.FireModifier()))
        {
            if (!World.isMultiplayer)
            {
                for (int i = 0; i < Faction.UsedFactions.Count; i++)
                {
                    Faction f = Faction.UsedFactions[i];
                    fireEvent.choices[0].Initiliaze(f, out var d, out var e, out var g);
                    fireEvent.choices[0].Trigger(f, d, e, g);

                    cbNotify?.Invoke(f, fireEvent);
                }
            }
            else
            {
                for (int i = 0; i < Faction.UsedFactions.Count; i++)
                {
                    requestCreateNewEvent?.Invoke(Faction.UsedFactions[i], fireEvent);
                }
            }
        }
    }

    bool TryGetRandomEventFor(Faction faction, out Event newEvent)
    {
        // Defeated factions get nothing. Otherwise the roll passes only when Random.value is below
        // 0.9.
        if (faction.IsDefeated() || Random.value >= 0.9)
        {
            newEvent = null;
            return false;
        }
        else
        {
            newEvent = WeightedProbability.GetRandomItem(randomEvents);

            if (newEvent.name == "Bandits" || newEvent.name == "Thief")
            {
                // Bandits and Thief also need buildings whose type contains "Evil". The count is a
                // float, so with one such building the event survives only when Random.value is
                // below 0.25, and with none it is always dropped.
                float evilProduction = faction.myBuildings.Count((Building b) => b.Type.Contains("Evil"));
                if (Random.value >= evilProduction / 4)
                {
                    newEvent = null;
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Resolves the faction's pending event with choice index i, which is not range-checked.
    /// Single-player triggers the choice and clears CurrentEvent. Multiplayer only forwards the
    /// index through requestMadeChoice and leaves CurrentEvent set.
    /// </summary>
    public void MakeChoice(Faction faction, int i)
    {
        if (faction.CurrentEvent == null)
        {
            Debug.LogError($"{faction} is trying to make a choice without an event.");
            return;
        }
        if (!World.isMultiplayer)
        {
            Event.Choice choice = faction.CurrentEvent.choices[i];
            choice.Initiliaze(faction, out var d, out var e, out var g);
            choice.Trigger(faction, d, e, g);
            faction.CurrentEvent = null;
        }
        else
            requestMadeChoice?.Invoke(faction, i);
    }

    /// <summary>
    /// Checks diseaseEvent first, then the weighted pool in order, returning the first event whose
    /// name matches, or null.
    /// </summary>
    public Event GetEvent(string name)
    {
        if (diseaseEvent != null && diseaseEvent.name.Equals(name))
        {
            return diseaseEvent;
        }
        else
        {
            for (int i = 0; i < randomEvents.Count; i++)
            {
                if (randomEvents[i].value.name.Equals(name))
                {
                    return randomEvents[i].value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A plain delegate field, unlike the request events below, so any holder of this manager can
    /// assign or invoke it.
    /// </summary>
    public System.Action<Faction, Event> cbNotify;

    public event System.Action<Faction, Event> requestCreateNewEvent;
    public event System.Action<Faction, int> requestMadeChoice;
    public event System.Action requestChangeWeather;

    void Save(SavedGame data)
    {
        // These are references to the live counters, so the saved game shares their current state
        // rather than holding separate copies.
        data.factionEventCounter = factionEventCounter;
        data.diseaseCounter = diseaseCounter;
        data.weatherCounter = weatherCounter;
        data.fireCounter = fireCounter;
    }
}
