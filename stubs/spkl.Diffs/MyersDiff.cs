// Stand-in for the spkl.Diffs library (outside code that no registry here serves): written from this program's calls.
namespace spkl.Diffs;

/// <summary>Where an item of the diff result comes from: only A (removed), only B (added), or both.</summary>
public enum ResultType
{
    A,
    B,
    Both
}

/// <summary>
/// The shortest edit script between two sequences (Myers' O(ND) algorithm). Within a changed
/// region the removed items come before the added ones.
/// </summary>
public class MyersDiff<T>
{
    readonly T[] a;
    readonly T[] b;
    readonly IEqualityComparer<T> comparer;

    public MyersDiff(T[] a, T[] b) : this(a, b, EqualityComparer<T>.Default)
    {
    }

    public MyersDiff(T[] a, T[] b, IEqualityComparer<T> comparer)
    {
        this.a = a ?? throw new ArgumentNullException(nameof(a));
        this.b = b ?? throw new ArgumentNullException(nameof(b));
        this.comparer = comparer;
    }

    /// <summary>Each item with its type; Item2 is the item of A (or default), Item3 the item of B (or default).</summary>
    public IEnumerable<(ResultType, T, T)> GetResult()
    {
        var script = new List<(ResultType, T, T)>();
        var trace = ShortestEditTrace();
        var x = a.Length;
        var y = b.Length;
        var offset = a.Length + b.Length;

        for (var d = trace.Count - 1; d >= 0 && (x > 0 || y > 0); d--)
        {
            var v = trace[d];
            var k = x - y;
            int previousK;
            if (d == 0)
                previousK = k;
            else if (k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]))
                previousK = k + 1;
            else
                previousK = k - 1;

            var previousX = d == 0 ? 0 : v[offset + previousK];
            var previousY = previousX - previousK;

            while (x > previousX && y > previousY)
            {
                script.Add((ResultType.Both, a[x - 1], b[y - 1]));
                x--;
                y--;
            }

            if (d == 0)
                break;

            if (x == previousX)
                script.Add((ResultType.B, default!, b[y - 1]));
            else
                script.Add((ResultType.A, a[x - 1], default!));
            x = previousX;
            y = previousY;
        }

        script.Reverse();
        return OrderRemovalsFirst(script);
    }

    /// <summary>The furthest-reaching x for each diagonal, kept before each edit step.</summary>
    List<int[]> ShortestEditTrace()
    {
        var n = a.Length;
        var m = b.Length;
        var max = n + m;
        var v = new int[2 * max + 2];
        var trace = new List<int[]>();
        for (var d = 0; d <= max; d++)
        {
            trace.Add((int[])v.Clone());
            for (var k = -d; k <= d; k += 2)
            {
                int x;
                if (k == -d || (k != d && v[max + k - 1] < v[max + k + 1]))
                    x = v[max + k + 1];
                else
                    x = v[max + k - 1] + 1;
                var y = x - k;
                while (x < n && y < m && comparer.Equals(a[x], b[y]))
                {
                    x++;
                    y++;
                }
                v[max + k] = x;
                if (x >= n && y >= m)
                    return trace;
            }
        }
        return trace;
    }

    static IEnumerable<(ResultType, T, T)> OrderRemovalsFirst(List<(ResultType, T, T)> script)
    {
        var result = new List<(ResultType, T, T)>(script.Count);
        var added = new List<(ResultType, T, T)>();
        foreach (var item in script)
        {
            switch (item.Item1)
            {
                case ResultType.Both:
                    result.AddRange(added);
                    added.Clear();
                    result.Add(item);
                    break;
                case ResultType.A:
                    result.Add(item);
                    break;
                default:
                    added.Add(item);
                    break;
            }
        }
        result.AddRange(added);
        return result;
    }
}
