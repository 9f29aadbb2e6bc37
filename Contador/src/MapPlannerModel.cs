/*
 * Drives a map planner view: it loads a saved plan from a JSON file, exposes toggleable layers,
 * filtered catalog points, route stops and review marks, and reports changes to bindings through
 * PropertyChanged. Route, review, guide and undo actions go through ChangedPlan, which refilters,
 * saves and notifies in that order. Layer toggles refilter and save directly, while Search and
 * HideReviewed only refilter. If the saved file cannot be loaded, saving is switched off so that
 * file is never overwritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Contador.Engine;

namespace Contador;

/// <summary>
/// The constructor sets the backing field rather than Visible, so no event fires before the planner
/// subscribes; the setter raises only on a real change, and the count is formatted with group
/// separators, e.g. 1234 becomes "1,234" in an English culture.
/// </summary>
public sealed class MapLayer:INotifyPropertyChanged{bool visible;public event PropertyChangedEventHandler PropertyChanged;public string Key{get;}public string Color{get;}public string Caption{get;}public bool Visible{get=>visible;set{if(visible==value)return;visible=value;PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Visible)));}}public MapLayer(MapCategory category,int count,bool enabled){Key=category.Key;Color=category.Color;Caption=$"{category.Name} · {count:N0}";visible=enabled;}}
/// <summary>
/// Index is zero-based, so the label is one-based: Index 0 with node "Cove" reads "1. Cove".
/// </summary>
public sealed record PlannerRouteRow(int Index,RouteNode Node){public string Label=>$"{Index+1}. {Node.Name}";}
public sealed class MapPlannerModel:INotifyPropertyChanged{readonly string statePath;bool hideReviewed;bool editRoute;RouteGuide selectedGuide;MapPoint selectedPoint;PlannerRouteRow selectedStop;public event PropertyChangedEventHandler PropertyChanged;public MapPlan Plan{get;}public IReadOnlyList<MapLayer> Layers{get;}public IReadOnlyList<RouteGuide> Guides=>RouteGuides.All;public IReadOnlyList<string> PlaceNames{get;}public GuideSource Official=>RouteGuides.Official;public string Dataset=>"v43.10 · referencia comunitaria · bóvedas corregidas con imagen, orientativas";
 public string Source=>"https://community-map.example/loot";
 public string Notice=>"Bóvedas: nueve referencias aproximadas de una imagen aportada, no entradas verificadas. Las demás capas conservan datos comunitarios sin validar punto por punto. No hay datos de altura o planta ni detección del juego. Las marcas no suman cofres al contador.";
 /// <summary>
 /// Rows are rebuilt on every read; record equality on Index and Node lets SelectedStop still match
 /// a freshly built row.
 /// </summary>
 public IReadOnlyList<PlannerRouteRow> RouteRows=>[.. Plan.State.Route.Select((n,i)=>new PlannerRouteRow(i,n))];public string CountLabel=>$"{FilteredPoints.Count:N0} puntos con estos filtros · {Plan.State.Reviews.Count:N0} revisados · {Plan.State.Route.Count} paradas";public string EmptyMessage=>FilteredPoints.Count==0?"Sin puntos con estos filtros. Activa una capa o cambia la búsqueda.":"";
 public bool NoPoints=>FilteredPoints.Count==0;public bool HasSelection=>selectedPoint!=null;public bool HasGuide=>selectedGuide!=null;public bool HasRoute=>Plan.State.Route.Count>0;public bool HasSelectedStop=>selectedStop!=null;public bool CanUndo=>Plan.CanUndo;
 /// <summary>
 /// An unreviewed point yields the default MapReview value from GetValueOrDefault, which ReviewName
 /// then names; zero or one nearby point shows the single-point label.
 /// </summary>
 public string SelectedDetail=>selectedPoint==null?"Pulsa un punto del mapa o elige un resultado.":$"{selectedPoint.Name}\n{selectedPoint.Place}\nEstado: {ReviewName(Plan.State.Reviews.GetValueOrDefault(selectedPoint.Id))}\nReferencia {selectedPoint.Id}";public string GroupLabel=>NearbyPoints.Count<=1?"Punto seleccionado":$"{NearbyPoints.Count} puntos próximos; elige uno:";public IReadOnlyList<MapPoint> FilteredPoints{get;private set;}=[];public IReadOnlyList<MapPoint> NearbyPoints{get;private set;}=[];public MapCatalog Catalog{get;}=MapCatalog.Current;bool canSave=true;
 /// <summary>
 /// With persist false the path is null, so nothing is read or written. Files over 1,000,000 bytes
 /// are rejected before reading. On any load failure canSave becomes false and MapPlan starts from
 /// a null state. Each layer gets its point count and starts visible only if its key is in the
 /// saved layer list.
 /// </summary>
 public string SaveMessage{get;private set;}="Plan y marcas guardados solo en este equipo.";public MapPlannerModel(bool persist=true,string customPath=null){statePath=persist?customPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ContadorModern","mapa-crossbones-43.10-20261113.json"):null;MapPlanState s=null;if(statePath!=null&&File.Exists(statePath))try{if(new FileInfo(statePath).Length>1_000_000)throw new InvalidDataException("Archivo demasiado grande.");s=JsonSerializer.Deserialize<MapPlanState>(File.ReadAllText(statePath));}catch(Exception e)when(e is IOException||e is UnauthorizedAccessException||e is JsonException||e is InvalidDataException){canSave=false;SaveMessage="No se pudo cargar el plan local. No se sobrescribirá ese archivo; revisa la carpeta de datos en Ajustes. El historial del contador está separado.";}Plan=new MapPlan(s);PlaceNames=[.. Catalog.Places.Keys.OrderBy(name=>name)];Layers=[.. MapCatalog.Categories.Select(category=>new MapLayer(category,Catalog.Points.Count(p=>p.Kind==category.Key),Plan.State.Layers.Contains(category.Key)))];
 // Handlers are attached after every layer is built, so initial visibility triggers no save; the
 // final Filter fills FilteredPoints for first display.
 foreach(var layer in Layers)layer.PropertyChanged+=(_,__)=>{Filter();Save();};Filter();}
 /// <summary>
 /// Null becomes empty so Filter can call Trim.
 /// </summary>
 public string Search{get=>search;set{search=value??"";Filter();}}
 public bool HideReviewed{get=>hideReviewed;set{hideReviewed=value;Filter();}}
 public bool EditRoute{get=>editRoute;set{editRoute=value;Notify();}}
 bool highDetailEnabled=true;
 public bool HighDetailEnabled{get=>highDetailEnabled;set{if(highDetailEnabled==value)return;highDetailEnabled=value;Notify();}}
 bool showRoute=true;
 public bool ShowRoute{get=>showRoute;set{showRoute=value;Notify();}}
 string search="";
 /// <summary>
 /// Null or the current guide is ignored, so bindings cannot clear the guide; a new guide replaces
 /// the whole route with its suggestion.
 /// </summary>
 public RouteGuide SelectedGuide{get=>selectedGuide;set{if(value==null||value==selectedGuide)return;selectedGuide=value;Plan.SetRoute(Catalog.SuggestedRoute(value));ChangedPlan();}}
 public MapPoint SelectedPoint{get=>selectedPoint;set{if(selectedPoint==value)return;selectedPoint=value;Notify();Notify(nameof(SelectedDetail));Notify(nameof(HasSelection));}}
 public PlannerRouteRow SelectedStop{get=>selectedStop;set{if(selectedStop==value)return;selectedStop=value;Notify();Notify(nameof(HasSelectedStop));}}
 /// <summary>
 /// Writes the field directly and relies on NotifyAll; an empty group leaves no selection.
 /// </summary>
 public void SelectGroup(IReadOnlyList<MapPoint> points){NearbyPoints=points;selectedPoint=points.FirstOrDefault();NotifyAll();}
 public void AddPointStop(){if(SelectedPoint==null)return;AddStop(SelectedPoint.X,SelectedPoint.Y,SelectedPoint.ListLabel);}
 /// <summary>
 /// When Plan.AddStop refuses the node, only SaveMessage changes and nothing is saved. Default
 /// names count on from the route length: with 2 stops the new one is "Mi parada 3".
 /// </summary>
 public void AddStop(double x,double y,string name=null){if(!Plan.AddStop(new RouteNode(name??$"Mi parada {Plan.State.Route.Count+1}",x,y))){SaveMessage="La ruta admite hasta 100 paradas dentro del mapa.";NotifyAll();return;}selectedGuide=null;ChangedPlan();}
 public void MoveStop(int index,double x,double y){Plan.MoveStop(index,x,y);selectedGuide=null;ChangedPlan();}
 /// <summary>
 /// The selection is cleared because removal shifts the indices of later rows.
 /// </summary>
 public void RemoveStop(){if(SelectedStop==null)return;Plan.RemoveStop(SelectedStop.Index);selectedStop=null;selectedGuide=null;ChangedPlan();}
 public void ClearRoute(){Plan.SetRoute([]);selectedGuide=null;selectedStop=null;ChangedPlan();}
 public void Mark(MapReview review){if(SelectedPoint==null)return;Plan.Mark(SelectedPoint.Id,review);ChangedPlan();}
 public void ResetReviews(){Plan.ResetReviews();ChangedPlan();}
 /// <summary>
 /// The restored route may differ from any guide or selected row, so both are cleared.
 /// </summary>
 public void Undo(){Plan.Undo();selectedGuide=null;selectedStop=null;ChangedPlan();}
 void ChangedPlan(){Filter();Save();NotifyAll();}
 /// <summary>
 /// A point shows if its layer is visible, it is not hidden as reviewed, and the trimmed query is
 /// empty or matches its label (culture, case-insensitive) or Id (ordinal, case-insensitive). A
 /// selected point that drops out is deselected together with its nearby group.
 /// </summary>
 void Filter(){var enabled=Layers.Where(layer=>layer.Visible).Select(layer=>layer.Key).ToHashSet();var query=search.Trim();FilteredPoints=[.. Catalog.Points.Where(point=>enabled.Contains(point.Kind)&&(!hideReviewed||!Plan.State.Reviews.ContainsKey(point.Id))&&(query.Length==0||point.ListLabel.Contains(query,StringComparison.CurrentCultureIgnoreCase)||point.Id.Contains(query,StringComparison.OrdinalIgnoreCase)))];if(selectedPoint!=null&&!FilteredPoints.Contains(selectedPoint)){selectedPoint=null;NearbyPoints=[];}NotifyAll();}
 /// <summary>
 /// Visible layer keys are copied into the state even when nothing is persisted. Writing to a .tmp
 /// file and then moving it over the target keeps the previous file intact if the write fails; a
 /// failed save leaves canSave true, so the next change retries.
 /// </summary>
 void Save(){Plan.State.Layers=[.. Layers.Where(layer=>layer.Visible).Select(layer=>layer.Key)];if(statePath==null||!canSave)return;try{Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);var temp=statePath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(Plan.State),new System.Text.UTF8Encoding(false));File.Move(temp,statePath,true);SaveMessage="Plan y marcas guardados solo en este equipo.";}catch(Exception e)when(e is IOException||e is UnauthorizedAccessException){SaveMessage="No se pudo guardar el plan del mapa. Revisa permisos y espacio en la carpeta de datos de Ajustes.";}Notify(nameof(SaveMessage));}
 static string ReviewName(MapReview state)=>state switch{MapReview.Checked=>"Revisado manualmente",MapReview.Empty=>"Revisado: no había botín",_=>"Pendiente"};
 /// <summary>
 /// A null property name tells bindings that every property may have changed.
 /// </summary>
 void Notify([CallerMemberName]string name=null)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));void NotifyAll()=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(null));
}
