/*
 * Exercises the trigger system on a world built without the game scene, with two campaign
 * variables, Var 1 and Var 2, made again for each test because xUnit constructs the class anew for
 * every fact. The helpers build conditions and actions by choosing a function, then filling its
 * slots: a variable name in s[0], an operator or mode in i[0] and a number in i[1]. Tests call
 * Invoke or IsFulfilled directly, fire a trigger by hand, or subscribe it so that
 * World.ChangeVariable fires it. Refused operations show up as red text through the world's
 * cbGenericNotification.
 */
using System.Collections.Generic;
using System.Linq;
using Valritec.Triggers;
using Xunit;
using String = Valritec.Triggers.String;

public class TriggerTests
{
    readonly World world = Defines.MakeWorld();
    /// <summary>
    /// Var 1 and Var 2, in the order they were created.
    /// </summary>
    readonly Variable a, b;

    public TriggerTests()
    {
        // Campaign variables: the world's own list is made in World.Start, which needs the whole game scene.
        Campaign.currCampaign = new Campaign();
        a = Campaign.currCampaign.CreateVariable();
        b = Campaign.currCampaign.CreateVariable();
    }

    /// <summary>
    /// Operator codes: 0 equal, 1 not equal, 2 greater, 3 greater or equal, 4 less, 5 less or
    /// equal.
    /// </summary>
    static Condition Compare(string variable, int op, int value)
    {
        Condition c = new Condition();
        c.ChangeFunction(CondFunc.Compare_variable_to_value);
        c.s[0] = variable; c.i[0] = op; c.i[1] = value;
        return c;
    }

    /// <summary>
    /// Modes: 0 set, 1 add, 2 subtract, 3 multiply, 4 integer divide.
    /// </summary>
    static Action SetVar(string variable, int mode, int value)
    {
        Action act = new Action();
        act.ChangeFunction(ActFunc.Change_var_with_value);
        act.s[0] = variable; act.i[0] = mode; act.i[1] = value;
        return act;
    }

    /// <summary>
    /// Splits a trigger's condition list into groups, and the trigger fires if every condition in
    /// any one group holds.
    /// </summary>
    static Condition Or()
    {
        Condition c = new Condition();
        c.ChangeFunction(CondFunc.OR_condition_seperator);
        return c;
    }

    [Fact]
    public void AVariableChangeFiresTheTriggerWatchingIt()
    {
        Assert.Equal(new[] { "Var 1", "Var 2" }, new[] { a.name, b.name });
        Trigger trig = new Trigger("Reward");
        trig.conditions.Add(Compare("Var 1", 3, 5)); // Var 1 >= 5
        trig.actions.Add(SetVar("Var 2", 1, 10));   // Var 2 += 10
        trig.Subscribe();

        // Setting Var 1 to 4 leaves it below 5, so Var 2 stays 0; the next +1 reaches 5 and fires
        // the trigger.
        world.ChangeVariable("Var 1", 0, 4);
        Assert.Equal(0, b.value);
        world.ChangeVariable("Var 1", 1, 1);
        Assert.Equal(10, b.value);
        // A trigger that does not loop turns itself off once it has fired.
        Assert.False(trig.isActive);
        world.ChangeVariable("Var 1", 1, 1); // not looping: fired once
        Assert.Equal(10, b.value);
    }

    [Fact]
    public void ChangeVarActionAppliesEachOperatorAndRefusesDivisionByZero()
    {
        var seen = new List<string>();
        world.cbGenericNotification += (text, f, t) => seen.Add(text);

        // Each pair is a mode and a value, applied in turn to Var 1 starting from 0: set 7, add 5
        // gives 12, subtract 2 gives 10, multiply by 4 gives 40, and 40 divided by 3 leaves 13.
        int[] results = new[] { (0, 7), (1, 5), (2, 2), (3, 4), (4, 3) }
            .Select(m => { Assert.True(SetVar("Var 1", m.Item1, m.Item2).Invoke()); return a.value; }).ToArray();
        Assert.Equal(new[] { 7, 12, 10, 40, 13 }, results);

        // Division by zero makes Invoke return false, leaves the value at 13 and posts exactly one
        // notification.
        Assert.False(SetVar("Var 1", 4, 0).Invoke());
        Assert.Equal(13, a.value);
        Assert.Equal(new[] { "<color=red>EXCEPTION: Variable(Var 1)::Division by 0</color>" }, seen);
    }

    [Fact]
    public void ChangeVarWithVarTakesTheSecondVariablesValue()
    {
        b.value = 6;
        Action act = new Action();
        act.ChangeFunction(ActFunc.Change_var_with_var);
        act.s[0] = "Var 1"; act.s[1] = "Var 2"; act.i[0] = 1; // Var 1 += Var 2
        Assert.True(act.Invoke());
        Assert.Equal(6, a.value);
        act.s[1] = "Var 1"; // a variable changed with itself is refused
        Assert.False(act.Invoke());
    }

    [Fact]
    public void ComparisonConditionsFollowTheirOperator()
    {
        a.value = 5;
        // Equal, Not equal, Greater, Greater or equal, Less, Less or equal.
        Assert.Equal(new[] { true, false, false, true, false, true }, Enumerable.Range(0, 6).Select(op => Compare("Var 1", op, 5).IsFulfilled()));
        Assert.Equal(new[] { false, true, true, true, false, false }, Enumerable.Range(0, 6).Select(op => Compare("Var 1", op, 4).IsFulfilled()));

        Condition c = new Condition();
        c.ChangeFunction(CondFunc.Compare_var_to_var);
        c.s[0] = "Var 1"; c.s[1] = "Var 2"; c.i[0] = 2; // Var 1 > Var 2
        b.value = 5;
        Assert.False(c.IsFulfilled());
        b.value = 4;
        Assert.True(c.IsFulfilled());
    }

    [Fact]
    public void ConditionsSeparatedByOrFireWhenAnyGroupHoldsWhole()
    {
        a.value = 1;
        bool Fires(params Condition[] conditions)
        {
            b.value = 0;
            Trigger trig = new Trigger("T");
            trig.conditions.AddRange(conditions);
            trig.actions.Add(SetVar("Var 2", 0, 1));
            // The trigger is fired directly without Subscribe, so only its conditions decide
            // whether the action runs.
            trig.Fire();
            return b.value == 1;
        }
        Condition yes() => Compare("Var 1", 0, 1);
        Condition no() => Compare("Var 1", 0, 2);

        Assert.True(Fires(yes(), yes()));
        Assert.False(Fires(yes(), no()));
        Assert.True(Fires(no(), Or(), yes()));
        Assert.True(Fires(yes(), no(), Or(), yes()));
        Assert.True(Fires(yes(), Or(), no()));
        // The groups (yes, no) and (no, yes) each contain a failing condition, so no group holds.
        Assert.False(Fires(yes(), no(), Or(), no(), yes()));
    }

    [Fact]
    public void ATriggerFiredAgainFromTheActionsOfAnotherItFiredIsRefused()
    {
        var seen = new List<string>();
        world.cbGenericNotification += (text, f, t) => seen.Add(text);
        // A: Var 2 >= 1 gives Var 1 += 1; B: Var 1 >= 1 gives Var 2 += 1. Both loop, so each would fire the other forever.
        Trigger first = new Trigger("A") { looping = true }, second = new Trigger("B") { looping = true };
        first.conditions.Add(Compare("Var 2", 3, 1));
        first.actions.Add(SetVar("Var 1", 1, 1));
        second.conditions.Add(Compare("Var 1", 3, 1));
        second.actions.Add(SetVar("Var 2", 1, 1));
        first.Subscribe();
        second.Subscribe();

        // Setting Var 2 to 1 fires A, which sets Var 1 to 1 and fires B, which sets Var 2 to 2 and
        // would fire A again. That repeat is refused, so the chain stops at (1, 2) with one
        // message.
        world.ChangeVariable("Var 2", 0, 1);
        Assert.Equal((1, 2), (a.value, b.value));
        Assert.Equal(new[] { "<color=red>EXCEPTION: Trigger(A)::Infinite loop</color>" }, seen);
    }

    [Fact]
    public void AMapTextFallsBackToTheFirstLanguage()
    {
        String name = new String("MAP_NAME");
        name.setValue(0, "Castle");
        // Index 1 has no text yet, so it returns index 0's text. Once index 1 is set, index 2
        // returns null instead of falling back.
        Assert.Equal("Castle", name.getValue(1));
        Assert.Equal("Castle", name.getValue());
        name.setValue(1, "Burg");
        Assert.Equal("Burg", name.getValue(1));
        Assert.Null(name.getValue(2));
    }
}
