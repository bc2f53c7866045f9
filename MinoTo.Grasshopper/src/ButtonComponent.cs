/*
 * Exposes a click-driven pulse and a running click count. Trigger marks the view id as pulsing and
 * adds one to its count, so the next solution reports Pulse as true. ResetPulse clears all pending
 * pulses. Counts are kept per view id, and ReconcileInputRuntime drops pulses and counts for ids
 * that are no longer live.
 */
using MinoTo.Core;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MinoTo.Grasshopper;

public sealed class ButtonComponent:WidgetComponent{
 readonly HashSet<string> pulses=new();
 readonly Dictionary<string,long> counts=new();
 public ButtonComponent():base("Button Input","Button","button","Inputs"){}
 public override Guid ComponentGuid=>new("222fd157-5cab-4d99-bad7-81ba8ccf0105");
 public bool Pulse=>pulses.Count>0;
 /// <summary>
 /// With child views, the count is the sum of each child's stored count, and children never clicked
 /// add 0. For example, children with counts 2 and 3 give 5.
 /// </summary>
 public long Count=>View.Children is{Count:>0}children?children.Sum(c=>counts.GetValueOrDefault(c.Id)):counts.GetValueOrDefault(View.Id);
 protected override void RegisterInputParams(GH_InputParamManager p)=>Common(p);
 protected override void RegisterOutputParams(GH_OutputParamManager p){
  p.AddBooleanParameter("Pulse","P","True for one Grasshopper solution after a click, then false again.",GH_ParamAccess.item);
  p.AddIntegerParameter("Event count","N","Number of accepted clicks in this session. Resets when the session ends.",GH_ParamAccess.item);
 }
 protected override void SolveInstance(IGH_DataAccess da)=>SolveInputs(da,()=>{
  View.Value=pulses.Contains(View.Id);View.EventCount=Count;SetInputOutput(da,0,View.Value);SetInputOutput(da,1,Count);
 });
 public void Trigger(){
  // A second click before ResetPulse is rejected, not queued.
  if(pulses.Contains(View.Id))throw new InvalidOperationException("Previous pulse is waiting to reset.");
  pulses.Add(View.Id);counts[View.Id]=counts.GetValueOrDefault(View.Id)+1;}
 public void ResetPulse()=>pulses.Clear();
 protected override void ReconcileInputRuntime(HashSet<string> liveIds){pulses.RemoveWhere(id=>!liveIds.Contains(id));foreach(string id in counts.Keys.Where(id=>!liveIds.Contains(id)).ToArray())counts.Remove(id);}
}
