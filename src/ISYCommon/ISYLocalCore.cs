/*
 * Plain data holders for controller configuration, node, scene, time and service-call records,
 * plus XmlParseFunc, which turns the inner text of optional XML nodes into numbers and booleans.
 * The data classes carry no logic; their properties are filled and read elsewhere. Each
 * XmlParseFunc helper returns the type's zero value (0 or false) both when the node is null and
 * when its text does not parse, so a caller cannot tell a missing element from a literal zero.
 */
namespace ISYCommon {
	
	using System;
	using System.Xml;
	using System.Xml.Serialization;
    
	internal class DeviceSpecifications {		
		internal string make {get;set;}
		internal string manufacturerURL {get;set;}
		internal string model {get;set;}
		internal string icon {get;set;}
		internal string archive {get;set;}
		internal string chart {get;set;}
		internal bool queryOnInit {get;set;}
		internal bool oneNodeAtATime {get;set;}}
	
	internal class UPnPInfo {		
		internal string utype {get;set;}
		internal string version {get;set;}}
	
	internal class UPnPSpecifications {		
		internal UPnPInfo upnpDevice {get;set;}
		internal UPnPInfo upnpService {get;set;}}
	
	internal class Action {		
		internal string name {get;set;}
		internal string label {get;set;}
		internal string description {get;set;}
		internal bool readOnly {get;set;}
		internal bool readOnlySpecified {get;set;}}
	
	/// <summary>
	/// Describes one control. min and max are kept as strings, so any numeric range check needs its
	/// own parse. Each ...Specified flag sits beside the value it names, so a false readOnly can be
	/// told apart from an absent one only if whoever fills the object also sets readOnlySpecified.
	/// </summary>
	internal class Control {		
		internal ControlTypes name {get;set;}
		internal string label {get;set;}
		internal string description {get;set;}
		internal bool readOnly {get;set;}
		internal bool readOnlySpecified {get;set;}
		internal bool isQueryAble {get;set;}
		internal bool isQueryAbleSpecified {get;set;}
		internal bool isNumeric {get;set;}
		internal bool isNumericSpecified {get;set;}
		internal string numericUnit {get;set;}
		internal string min {get;set;}
		internal string max {get;set;}
		internal bool isGlobal {get;set;}
		internal bool isGlobalSpecified {get;set;}
		internal bool isGUI {get;set;}
		internal bool isGUISpecified {get;set;}
		internal Action[] actions {get;set;}}
	
	internal class DeviceRoot {		
		internal string id {get;set;}
		internal string name {get;set;}}
	
	internal class Product {		
		internal string id {get;set;}
		internal string desc {get;set;}}
	
	internal class Feature {		
		internal int id {get;set;}
		internal string desc {get;set;}
		internal bool isInstalled {get;set;}
		internal bool isInstalledSpecified {get;set;}
		internal bool isAvailable {get;set;}
		internal bool isAvailableSpecified {get;set;}}
	
	/// <summary>
	/// Top-level configuration record. controls and features are arrays with no initializer, so
	/// they stay null until something assigns them.
	/// </summary>
	internal class configuration {		
		internal DeviceSpecifications deviceSpecs {get;set;}
		internal UPnPSpecifications upnpSpecs {get;set;}
		internal Control[] controls {get;set;}
		internal string app {get;set;}
		internal string app_version {get;set;}
		internal string platform {get;set;}
		internal string build_timestamp {get;set;}
		internal DeviceRoot root {get;set;}
		internal Product product {get;set;}
		internal Feature[] features {get;set;}
		internal bool triggers {get;set;}
		internal configurationSecurity security {get;set;}
		internal bool isDefaultCert {get;set;}
		internal bool isDefaultCertSpecified {get;set;}
		internal string internetAccessURL {get;set;}}
	
	/// <summary>
	/// type is an sbyte, so it can only hold -128 to 127, while the parent's identifier itself is
	/// kept as text in Value.
	/// </summary>
	internal class NodeParent {		
		internal sbyte type {get;set;}
		internal string Value {get;set;}}
	
	internal class UDNode {		
		internal string address {get;set;}
		internal string name {get;set;}
		internal NodeParent parent {get;set;}
		internal string ELK_ID {get;set;}
		internal short flag {get;set;}}
	
	internal class UDLink {		
		internal short type {get;set;}
		internal bool typeSpecified {get;set;}
		internal string value {get;set;}}
	
	/// <summary>
	/// iNode, iFolder and iGroup all extend UDNode, so address, name, parent and flag are shared,
	/// and a mix of them can be held as UDNode references.
	/// </summary>
	internal class iNode : UDNode {		
		internal string type {get;set;}
		internal bool enabled {get;set;}
		internal bool enabledSpecified {get;set;}
		internal bool wattageSpecified {get;set;}
		internal int wattage {get;set;}
		internal bool dcPeriodSpecified {get;set;}
		internal int dcPeriod {get;set;}
		internal string deviceClass {get;set;}}
	
	internal class iFolder : UDNode {}
	
	internal class iGroup : UDNode {		
		internal string deviceGroup {get;set;}
		internal UDLink[] link {get;set;}}
	
	/// <summary>
	/// Holds one array per kind of item. Each array starts null rather than empty.
	/// </summary>
	internal class nodes {		
		internal string root {get;set;}
		internal iFolder[] folder {get;set;}
		internal iNode[] node {get;set;}
		internal iGroup[] group {get;set;}}
	
	internal class SceneProfile {		
		internal string node {get;set;}
		internal double ol {get;set;}
		internal bool olSpecified {get;set;}
		internal double rr {get;set;}
		internal bool rrSpecified {get;set;}}
	
	/// <summary>
	/// Time and location settings. nTP, sunrise and sunset are longs, and sunriseSpecified and
	/// sunsetSpecified mark whether those two were given.
	/// </summary>
	internal class LANNORADateTime {		
		internal long nTP {get;set;}
		internal int tMZOffset {get;set;}
		internal bool dST {get;set;}
		internal float lat {get;set;}
		internal float longitude {get;set;}
		internal long sunrise {get;set;}
		internal bool sunriseSpecified {get;set;}
		internal long sunset {get;set;}
		internal bool sunsetSpecified {get;set;}}
	
	internal class Empty {}
	
	internal class DBG {		
		internal string[] options {get;set;}
		internal string current {get;set;}}
	
	internal class SystemStatus {		
		internal int Stat {get;set;}
		internal int NumRemainingOps {get;set;}
		internal int DelayBetweenOps {get;set;}
		internal bool InSafeMode {get;set;}}
	
	internal class LANNORAServiceParam {		
		internal ControlTypes control {get;set;}
		internal string action {get;set;}
		internal string node {get;set;}
		internal sbyte flag {get;set;}}
	static class XmlParseFunc {
		internal static long GetLong(XmlNode element) {
			long val = 0;
			if (element != null) {
				// TryParse writes 0 to val on failure, so text such as "abc" or "12.5" returns 0
				// instead of throwing.
				long.TryParse(element.InnerText, out val);
			}
			return val;
		}
		
		internal static int GetInt(XmlNode element) {
			int val = 0;
			if (element != null) {
				int.TryParse(element.InnerText, out val);
			}
			return val;
		}
		
		internal static short GetShort(XmlNode element) {
			short val = 0;
			if (element != null) {
				// Out-of-range text also fails: "40000" exceeds short's limit of 32767 and yields
				// 0, not a truncated value.
				short.TryParse(element.InnerText, out val);
			}
			return val;
		}
		
		internal static sbyte GetSbyte(XmlNode element) {
			sbyte val = 0;
			if (element != null) {
				// sbyte accepts only -128 to 127, so "200" yields 0.
				sbyte.TryParse(element.InnerText, out val);
			}
			return val;
		}
		
		internal static float GetFloat(XmlNode element) {
			float val = 0;
			if (element != null) {
				// float.TryParse without a format provider uses the current culture, so the same
				// text can parse differently depending on the machine's regional settings.
				float.TryParse(element.InnerText, out val);
			}
			return val;
		}
		
		internal static bool GetBool(XmlNode element) {
			bool val = false;
			if (element != null) {
				// This is a case-sensitive substring test: "true" and "istrue" give true, while
				// "True" or "1" give false.
				if (element.InnerText.Contains("true")) {
					val = true;
				}
			}
			return val;
		}
	}
}
