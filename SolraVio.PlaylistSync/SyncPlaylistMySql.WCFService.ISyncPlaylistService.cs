[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public class SyncPlaylistServiceClient : System.ServiceModel.ClientBase<ISyncPlaylistService>, ISyncPlaylistService {
    
    public SyncPlaylistServiceClient() {
    }
    
    public SyncPlaylistServiceClient(string endpointConfigurationName) : 
            base(endpointConfigurationName) {
    }
    
    public SyncPlaylistServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public SyncPlaylistServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public SyncPlaylistServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageToken Login(string login1, string password) {
        return base.Channel.Login(login1, password);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageUser GetUserInfo(string token) {
        return base.Channel.GetUserInfo(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage CreateUser(SyncPlaylistMysql.Domain.Entities.User createdUser) {
        return base.Channel.CreateUser(createdUser);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage UpdateUserInfo(string token, SyncPlaylistMysql.Domain.Entities.User newUserInfo) {
        return base.Channel.UpdateUserInfo(token, newUserInfo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteUser(string token) {
        return base.Channel.DeleteUser(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage Logout(string token) {
        return base.Channel.Logout(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageRecoveryPassword RecoveryPassword(string login) {
        return base.Channel.RecoveryPassword(login);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylistList GetPlaylists(string token) {
        return base.Channel.GetPlaylists(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylist GetPlaylist(string token, string playlistGuid) {
        return base.Channel.GetPlaylist(token, playlistGuid);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeletePlaylist(string token, string playlistGuid) {
        return base.Channel.DeletePlaylist(token, playlistGuid);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage UpdatePlaylist(string token, string playlistGuid, SyncPlaylistMysql.Domain.Entities.Playlist newPlaylistInfo) {
        return base.Channel.UpdatePlaylist(token, playlistGuid, newPlaylistInfo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage InsertPlaylist(string token, int index, SyncPlaylistMysql.Domain.Entities.Playlist newPlaylistInfo) {
        return base.Channel.InsertPlaylist(token, index, newPlaylistInfo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage MovePlaylist(string token, int indexFrom, int indexTo) {
        return base.Channel.MovePlaylist(token, indexFrom, indexTo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrackList GetTracks(string token, string playlistGuid) {
        return base.Channel.GetTracks(token, playlistGuid);
    }

    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrack GetTrack(string token, string trackGuid) {
        return base.Channel.GetTrack(token, trackGuid);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteTrack(string token, string trackGuid) {
        return base.Channel.DeleteTrack(token, trackGuid);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage InsertTrack(string token, string playlistGuid, int index, SyncPlaylistMysql.Domain.Entities.Track newTrackInfo) {
        return base.Channel.InsertTrack(token, playlistGuid, index, newTrackInfo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage MoveTrack(string token, string playlistGuid, int indexFrom, int indexTo) {
        return base.Channel.MoveTrack(token, playlistGuid, indexFrom, indexTo);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageLastModified GetLastModificationTime(string token) {
        return base.Channel.GetLastModificationTime(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage Lock(string token) {
        return base.Channel.Lock(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage Unlock(string token) {
        return base.Channel.Unlock(token);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessageEmailConfirm CreateUserConfirm(SyncPlaylistMysql.Domain.Entities.User user) {
        return base.Channel.CreateUserConfirm(user);
    }
    
    public SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteUnconfirmUser(string login) {
        return base.Channel.DeleteUnconfirmUser(login);
    }
    
    public string Confirm(string login, string code) {
        return base.Channel.Confirm(login, code);
    }
}
