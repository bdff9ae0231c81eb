using System;
using System.ServiceModel;

[System.ServiceModel.ServiceContractAttribute(ConfigurationName="ISyncPlaylistService")]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface ISyncPlaylistService
{
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/Login", ReplyAction="http://tempuri.org/ISyncPlaylistService/LoginResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageToken Login([System.ServiceModel.MessageParameterAttribute(Name="login")] string login1, string password);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetUserInfo", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetUserInfoResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageUser GetUserInfo(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/CreateUser", ReplyAction="http://tempuri.org/ISyncPlaylistService/CreateUserResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage CreateUser(SyncPlaylistMysql.Domain.Entities.User createdUser);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/UpdateUserInfo", ReplyAction="http://tempuri.org/ISyncPlaylistService/UpdateUserInfoResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage UpdateUserInfo(string token, SyncPlaylistMysql.Domain.Entities.User newUserInfo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/DeleteUser", ReplyAction="http://tempuri.org/ISyncPlaylistService/DeleteUserResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteUser(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/Logout", ReplyAction="http://tempuri.org/ISyncPlaylistService/LogoutResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage Logout(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/RecoveryPassword", ReplyAction="http://tempuri.org/ISyncPlaylistService/RecoveryPasswordResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageRecoveryPassword RecoveryPassword(string login);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetPlaylists", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetPlaylistsResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylistList GetPlaylists(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetPlaylist", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetPlaylistResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessagePlaylist GetPlaylist(string token, string playlistGuid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/DeletePlaylist", ReplyAction="http://tempuri.org/ISyncPlaylistService/DeletePlaylistResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeletePlaylist(string token, string playlistGuid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/UpdatePlaylist", ReplyAction="http://tempuri.org/ISyncPlaylistService/UpdatePlaylistResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage UpdatePlaylist(string token, string playlistGuid, SyncPlaylistMysql.Domain.Entities.Playlist newPlaylistInfo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/InsertPlaylist", ReplyAction="http://tempuri.org/ISyncPlaylistService/InsertPlaylistResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage InsertPlaylist(string token, int index, SyncPlaylistMysql.Domain.Entities.Playlist newPlaylistInfo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/MovePlaylist", ReplyAction="http://tempuri.org/ISyncPlaylistService/MovePlaylistResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage MovePlaylist(string token, int indexFrom, int indexTo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetTracks", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetTracksResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrackList GetTracks(string token, string playlistGuid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetTrack", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetTrackResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageTrack GetTrack(string token, string trackGuid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/DeleteTrack", ReplyAction="http://tempuri.org/ISyncPlaylistService/DeleteTrackResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteTrack(string token, string trackGuid);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/InsertTrack", ReplyAction="http://tempuri.org/ISyncPlaylistService/InsertTrackResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage InsertTrack(string token, string playlistGuid, int index, SyncPlaylistMysql.Domain.Entities.Track newTrackInfo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/MoveTrack", ReplyAction="http://tempuri.org/ISyncPlaylistService/MoveTrackResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage MoveTrack(string token, string playlistGuid, int indexFrom, int indexTo);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/GetLastModificationTime", ReplyAction="http://tempuri.org/ISyncPlaylistService/GetLastModificationTimeResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageLastModified GetLastModificationTime(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/Lock", ReplyAction="http://tempuri.org/ISyncPlaylistService/LockResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage Lock(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/Unlock", ReplyAction="http://tempuri.org/ISyncPlaylistService/UnlockResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage Unlock(string token);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/CreateUserConfirm", ReplyAction="http://tempuri.org/ISyncPlaylistService/CreateUserConfirmResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessageEmailConfirm CreateUserConfirm(SyncPlaylistMysql.Domain.Entities.User user);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/DeleteUnconfirmUser", ReplyAction="http://tempuri.org/ISyncPlaylistService/DeleteUnconfirmUserResponse")]
    SyncPlaylistMySql.WCFService.Entities.ResponseMessage DeleteUnconfirmUser(string login);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISyncPlaylistService/Confirm", ReplyAction="http://tempuri.org/ISyncPlaylistService/ConfirmResponse")]
    string Confirm(string login, string code);
}
