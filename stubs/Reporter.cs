// Replacement for the Reporter log-viewer asset, which no registry serves: it keeps the logged lines and,
// when shown, prints them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Reporter : MonoBehaviour
{
    private readonly List<string> _lines = new List<string>();

    public bool show;

    private void Awake()
    {
        Application.logMessageReceived += (condition, stackTrace, type) => _lines.Add($"[{type}] {condition}");
    }

    public void doShow()
    {
        show = true;
        _lines.ForEach(Console.WriteLine);
    }
}
