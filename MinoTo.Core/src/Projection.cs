/*
 * Checks chart widget data before it is drawn, and also reshapes data branches and reduces metric
 * values. Map reshapes data branches by mode. Reduce turns a set of values into one number.
 * Validate runs Map on the widget's data first, so an unknown mode fails before any kind-specific
 * check. It then throws InvalidDataException on the first rule broken, and only sets a warning for
 * labels that outnumber the values.
 */
using System.Text.RegularExpressions;namespace MinoTo.Core;
public static class Projection{
/// <summary>
/// Separate copies each branch as it is. Series pads each branch with nulls up to the longest
/// branch, so lengths 2 and 5 become 5 and 5. Flatten joins all values, in branch order, into one
/// branch with an empty path.
/// </summary>
public static List<Branch> Map(List<Branch> data,string mode)=>mode switch{"Separate"=>data.Select(b=>new Branch(b.Path.ToArray(),b.Values.ToList())).ToList(),"Series"=>data.Select(b=>new Branch(b.Path.ToArray(),b.Values.Concat(Enumerable.Repeat<object?>(null,(data.Count==0?0:data.Max(c=>c.Values.Count))-b.Values.Count)).ToList())).ToList(),"Flatten"=>new List<Branch>{new Branch(Array.Empty<int>(),data.SelectMany(b=>b.Values).ToList())},_=>throw new InvalidDataException("Mode must be Separate, Series or Flatten.")};
/// <summary>
/// Nulls are dropped before reducing. Count returns how many remain, even zero, while the other
/// reductions return null when nothing remains. None accepts exactly one value, and a Sum that
/// overflows to infinity is rejected.
/// </summary>
public static double? Reduce(IEnumerable<object?> values,string reduction){if(reduction is not ("None"or"Sum"or"Mean"or"Min"or"Max"or"Count"))throw new InvalidDataException("Unknown metric reduction.");double[]n=values.Where(v=>v is not null).Select(Values.Number).ToArray();if(reduction=="Count")return n.Length;if(n.Length==0)return null;double r=reduction switch{"None"=>n.Length==1?n[0]:throw new InvalidDataException("Choose an explicit reduction for multiple metric values."),"Sum"=>n.Sum(),"Mean"=>n.Average(),"Min"=>n.Min(),"Max"=>n.Max(),_=>throw new InvalidDataException("Unknown metric reduction.")};return double.IsFinite(r)?r:throw new InvalidDataException("Metric result is outside the finite numeric range.");}
/// <summary>
/// Radar checks the projected branches, so in Series mode the null padding added to shorter
/// branches makes unequal lengths fail.
/// </summary>
public static void Validate(Widget w){var projected=Map(w.Data,w.Mode);if(w.Kind=="bar"&&w.BarStyle is not("Grouped"or"Stacked"))throw new InvalidDataException("Bar style must be Grouped or Stacked.");if(w.Kind=="scatter"&&w.Data.Any(b=>b.Values.Count>0)&&w.X.Count==0)throw new InvalidDataException("Connect matching numeric X values for a scatter plot.");if(w.Kind=="radar"&&projected.Any(b=>b.Values.Count>0&&(b.Values.Count<3||b.Values.Count>64||b.Values.Any(v=>v is null))))throw new InvalidDataException("Radar needs 3–64 numeric values per branch, with matching lengths in Series mode and no missing values.");
if(w.Kind is "metric"or"bar"or"line"or"donut"or"scatter"or"radar")foreach(object? v in w.Data.SelectMany(b=>b.Values).Where(v=>v is not null))if(v is not double d||!double.IsFinite(d))throw new InvalidDataException("Finite numeric data required.");
// The result is discarded: this runs only to raise Reduce's errors for each branch.
if(w.Kind=="metric")foreach(Branch b in projected)Reduce(b.Values,w.Reduction);
if(w.Kind=="donut"){
if(w.Mode=="Series"&&w.Data.Count>6)throw new InvalidDataException("Donut Series supports at most six readable rings. Reduce branches upstream.");
if(w.Data.SelectMany(b=>b.Values).Any(v=>v is double d&&d<0))throw new InvalidDataException("Donut values cannot be negative.");
if(projected.Any(b=>!double.IsFinite(b.Values.OfType<double>().Sum())))throw new InvalidDataException("Donut ring total exceeds the finite numeric range.");
}
// Series padding is left out here, so X and Y must match in count, path and raw length for each
// branch.
if(w.X.Count>0){List<Branch> x=Map(w.X,w.Mode=="Flatten"?"Flatten":"Separate"),y=Map(w.Data,w.Mode=="Flatten"?"Flatten":"Separate");if(x.Count!=y.Count||x.Where((b,i)=>b.Values.Count!=y[i].Values.Count||!b.Path.SequenceEqual(y[i].Path)).Any())throw new InvalidDataException("X and Y must have matching paths and lengths.");}
// Accepts G, or F, N or P followed by 0 to 12, for example N2 but not N13.
if(w.Kind=="metric"&&!Regex.IsMatch(w.Format,"^(G|[FNP](?:[0-9]|1[0-2]))$"))throw new InvalidDataException("Use G, F0–F12, N0–N12 or P0–P12 for metric formatting.");
if(w.ColumnTypes.Any(t=>t is not("auto"or"text"or"number"or"boolean")))throw new InvalidDataException("Column types must be auto, text, number or boolean.");
if(w.Labels.Sum(b=>b.Values.Count)>w.Data.Sum(b=>b.Values.Count))w.Warning="Excess labels are ignored.";
}
}
