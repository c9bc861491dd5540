/*
 * A base connection whose members all have default stubs for subclasses to override. Each
 * task-returning method hands back an already-completed task carrying Result.UNIMPLEMENTED, and
 * the sync Open, Watch and Unwatch return that value directly. State queries report closed,
 * offline, no access and an empty object list, while CheckPassword accepts anything. Callers can
 * therefore await any method without blocking. Debug messages reach the attached Debug handler
 * through either OnDebug overload.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;

namespace Comms {
class ClockConnection {
	public EventHandler<CommsDebugEventArgs> Debug;
	public ClockConnectionInfo connectionInfo;
	public EventHandler<NotificationEventArgs> notify;

	/// <summary>
	/// Wraps level and message into new event args; with no handler attached nothing is built or
	/// sent, so callers can report freely.
	/// </summary>
	public virtual void OnDebug(CommsDebugLevel level,string msg) {
		if (Debug != null) {
			CommsDebugEventArgs a = new CommsDebugEventArgs();
			a.Level = level;
			a.Msg = msg;
			Debug(this,a);
		}
	}
	
	public bool BroadcastOK {get;set;}

	/// <summary>
	/// Passes args the caller already built straight to the handler, with this connection as
	/// sender.
	/// </summary>
	public virtual void OnDebug(CommsDebugEventArgs args) {
		if (Debug != null) {
			Debug(this,args);
		}
	}

	public virtual void Cancel() {
	}
	
	public virtual void SetCommsParameters(uint timeout,uint retries) {
	}	
	
	public virtual void UpdateConnectionInfo() {
	}
	
	public virtual void UpdateSessionObjects(Snmp.SnmpSet values) {
	}

	public virtual void UpdateObjectMetadata(ObjectMetadata metadata) {
	}
		
	public virtual Task<Result> Login(string userName, string passwordAuth, string passwordPriv, CancellationToken ct = new CancellationToken()) {
		// The source is completed before its task is returned, so an await finishes at once with
		// UNIMPLEMENTED; the cancellation token is never read.
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> ChangePassword(string newPasswordAuth,string newPasswordPriv, CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	/// <summary>
	/// Returns true for any password at either level, since priv and password are not inspected.
	/// </summary>
	public virtual bool CheckPassword(bool priv,string password) {
		return true;
	}
	
	public virtual LoginStatus GetLoginStatus() {
		return LoginStatus.LOGIN_OFFLINE;
	}

	
	/// <summary>
	/// Neither interval nor keys are read, so any watch request yields UNIMPLEMENTED.
	/// </summary>
	public virtual Result Watch(double interval,params string[] keys) {
		return Result.UNIMPLEMENTED;
	}

	
	public virtual Result Unwatch(Snmp.SnmpSet values){
		return Result.UNIMPLEMENTED;
	}
		
	/// <summary>
	/// Reports closed, which matches Open never succeeding in this default.
	/// </summary>
	public virtual bool IsOpen {
		get {
			return false;
		}
	}

	
	public virtual Task<Result> Get(Snmp.SnmpSet values, CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> Set(Snmp.SnmpSet values, CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> Set(List<KeyValuePair<string,Snmp.SnmpElement>> values, CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> GetAll(Snmp.SnmpSet values, CancellationToken ct = new CancellationToken()){
		// Setting values to null changes only the local parameter; the caller's set is left as
		// passed.
		values = null;
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> RefreshMetadata(CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	

	public virtual Result Open(ClockConnectionInfo info) {
		return Result.UNIMPLEMENTED;
	}

	public virtual Task<Result> ReOpen(bool andLogin,CancellationToken ct) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	
	public virtual Task<Result> Close(CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Result> PutFile(String filename,byte[] data,
				Func<string,int,int,bool> progress,CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}
	
	public virtual Task<Tuple<Result,byte[]>> GetFile(String filename,
		Func<string,int,int,bool> progress,CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Tuple<Result,byte[]>>();
		// The data slot is null, so callers must check the Result before reading the byte array.
		tcs.SetResult(new Tuple<Result,byte[]>(Result.UNIMPLEMENTED,null));
		return tcs.Task;
	}

	public virtual Task<Result> Reboot(RebootLevel level,CancellationToken ct = new CancellationToken()) {
		var tcs = new TaskCompletionSource<Result>();
		tcs.SetResult(Result.UNIMPLEMENTED);
		return tcs.Task;
	}

	public virtual Snmp.SnmpSet GetAvailableObjectList() {
		// A fresh empty set is built on each call, so callers can fill it without touching shared
		// state.
		return new Snmp.SnmpSet();
	}
	
	/// <summary>
	/// Denies both read and write for any variable name.
	/// </summary>
	public virtual bool HasAccess(string var,bool write) {
		return false;
	}
	
}

}
