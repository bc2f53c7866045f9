/*
 * Holds a Sankey diagram as nodes and weighted directed links, and checks that it can be drawn.
 * Create builds a graph from parallel lists and always calls Validate before returning it.
 * Validate checks the size limits, the node fields and the link endpoints and weights. It then
 * removes nodes that have no incoming links, one after another, so any node never reached lies on
 * a cycle.
 */
using System.Text.RegularExpressions;namespace MinoTo.Core;
public sealed record SankeyNode(string Id,string Label,string? Color=null);
public sealed record SankeyLink(string Source,string Target,double Value);
public sealed record SankeyGraph(List<SankeyNode> Nodes,List<SankeyLink> Links){
/// <summary>
/// Colors must be #RRGGBB or #RRGGBBAA. The running total must stay finite as well as each weight.
/// The queue starts with nodes that have no incoming links, and lowering the in-degree of each
/// target releases it once all its sources are counted; fewer visited nodes than nodes means a
/// cycle.
/// </summary>
public void Validate(){if(Nodes is null||Links is null||Nodes.Count>128||Links.Count>512)throw new InvalidDataException("Sankey supports at most 128 nodes and 512 links.");var ids=new HashSet<string>(StringComparer.Ordinal);foreach(SankeyNode n in Nodes)if(n is null||string.IsNullOrWhiteSpace(n.Id)||n.Id.Length>200||!ids.Add(n.Id)||n.Label is null||n.Label.Length>200||(n.Color is not null&&!Regex.IsMatch(n.Color,"^#[a-fA-F0-9]{6}([a-fA-F0-9]{2})?$",RegexOptions.CultureInvariant)))throw new InvalidDataException("Supply nonempty, unique node IDs and labels up to 200 characters.");Dictionary<string,int>indeg=Nodes.ToDictionary(n=>n.Id,_=>0);Dictionary<string,List<string>>outs=Nodes.ToDictionary(n=>n.Id,_=>new List<string>());double total=0;foreach(SankeyLink l in Links){if(l is null||!ids.Contains(l.Source)||!ids.Contains(l.Target))throw new InvalidDataException("Every link endpoint must match a node ID.");if(l.Source==l.Target)throw new InvalidDataException("Sankey self-links are not supported.");if(!double.IsFinite(l.Value)||l.Value<=0||!double.IsFinite(total+=l.Value))throw new InvalidDataException("Link weights and their total must be finite and positive.");outs[l.Source].Add(l.Target);indeg[l.Target]++;}Queue<string>q=new(indeg.Where(p=>p.Value==0).Select(p=>p.Key));int visited=0;while(q.TryDequeue(out string? n)){visited++;foreach(string t in outs[n]){if(--indeg[t]==0)q.Enqueue(t);}}if(visited!=Nodes.Count)throw new InvalidDataException("Sankey cycles are not supported. Use a directed acyclic graph.");}
/// <summary>
/// A blank label falls back to the node ID. Colors repeat by index, so two colors over five nodes
/// give c0, c1, c0, c1, c0.
/// </summary>
public static SankeyGraph Create(List<string> ids,List<string> sources,List<string> targets,List<double> weights,List<string> labels,List<string> colors){if(ids.Count>128||sources.Count>512)throw new InvalidDataException("Sankey supports at most 128 nodes and 512 links.");if(sources.Count!=targets.Count||targets.Count!=weights.Count)throw new InvalidDataException("Sources, Targets and Weights must have equal list lengths.");if(labels.Count!=0&&labels.Count!=ids.Count)throw new InvalidDataException("Supply one label per node, or leave Labels empty.");var g=new SankeyGraph(ids.Select((id,i)=>new SankeyNode(id,labels.Count==0||string.IsNullOrWhiteSpace(labels[i])?id:labels[i],colors.Count==0?null:colors[i%colors.Count])).ToList(),sources.Select((s,i)=>new SankeyLink(s,targets[i],weights[i])).ToList());g.Validate();return g;}
}
