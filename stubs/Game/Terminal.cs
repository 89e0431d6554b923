// Stands in for the game's Terminal and TerminalNode: the typed line is parsed on submit and the answering node is shown.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
}

public class Terminal : MonoBehaviour
{
    public TerminalNode currentNode;
    public TMP_InputField screenText;
    // Characters typed after the text that the current node put on screen.
    public int textAdded;
    private string shownText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TextChanged(string newText)
    {
        if (currentNode == null)
        {
            return;
        }

        // The node's text can't be erased, and the typed part is cut to the node's limit.
        string typed = newText.StartsWith(shownText, StringComparison.Ordinal) ? newText.Substring(shownText.Length) : "";
        if (typed.Length > currentNode.maxCharactersToType)
        {
            typed = typed.Substring(0, currentNode.maxCharactersToType);
        }

        textAdded = typed.Length;
        screenText.text = shownText + typed;
    }

    public void OnSubmit()
    {
        if (textAdded == 0)
        {
            return;
        }

        LoadNewNode(ParsePlayerSentence());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string typed = text.Substring(text.Length - textAdded).Trim();
        string word = typed.Split(' ')[0];
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = "The word \"" + word + "\" was not understood.\n\n";
        node.clearPreviousText = true;
        return node;
    }

    public void LoadNewNode(TerminalNode node)
    {
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n\n" + node.displayText;
        shownText = screenText.text;
        textAdded = 0;
        currentNode = node;
    }
}
