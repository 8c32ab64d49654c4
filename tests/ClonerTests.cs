/*
 * Checks that Cloner.DeepCopy gives a root whose child points back at it a new root and a new
 * child, that the copied child's Parent is the copied root rather than the old one, and that a
 * private field declared only in the base class Entry is carried into the copy.
 */
using UnityQuickSheet;
using Xunit;

// UnityQuickSheet.Cloner.DeepCopy: a graph with a cycle, a base class's private field
public class ClonerTests
{
    class Entry
    {
        int Secret;
        public int GetSecret() => Secret;
        public void SetSecret(int _value) => Secret = _value;
    }

    class Node : Entry
    {
        public Node Parent;
        public Node[] Children;
    }

    [Fact]
    public void DeepCopy()
    {
        Node _root = new Node();
        _root.Children = new[] { new Node { Parent = _root } };
        _root.SetSecret(7);

        Node _copy = Cloner.DeepCopy(_root);
        Assert.NotSame(_root, _copy);
        Assert.NotSame(_root.Children[0], _copy.Children[0]);
        Assert.Same(_copy, _copy.Children[0].Parent);
        Assert.Equal(7, _copy.GetSecret());
    }
}
