/*
 * Defines a scripted event for a country and month, with a title, text and a list of options that
 * each pair a label with an action; Opt returns the same event so calls can be chained.
 */
using System;
using System.Collections.Generic;

namespace WorldOfObmerex {

public class EventOption {
    public string text;
    public Action apply;
}

public class GameEvent {
    public int id;
    public Country country;
    public int month;
    public string title;
    public string text;
    public List<EventOption> options = new List<EventOption>();
    public GameEvent Opt(string t, Action a) { options.Add(new EventOption { text = t, apply = a }); return this; }
}
}
