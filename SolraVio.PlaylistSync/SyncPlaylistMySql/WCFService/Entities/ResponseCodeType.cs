/*
 * Defines the result codes a WCF service returns, covering token locking, user accounts, database
 * work, playlist positions and email, as a data contract so clients receive the same named values.
 */
using System.Runtime.Serialization;

namespace SyncPlaylistMySql.WCFService.Entities
{
    /// <summary>
    /// Only values marked EnumMember travel in the contract, so each new code needs that attribute
    /// too.
    /// </summary>
    [DataContract]
    public enum ResponseCodeType
    {
        /// <summary>
        /// Ok is zero, so an unset code reads as success.
        /// </summary>
        [EnumMember]
        Ok = 0,
        [EnumMember]
        TokenIsInvalid = 1,
        [EnumMember]
        TokenAlreadyLocked = 2,
        [EnumMember]
        TryUnlockNotLockedToken = 3,
        [EnumMember]
        WriteOperationOnUnlockedToken = 4,
        [EnumMember]
        UserNotFound = 5,
        [EnumMember]
        BadPassword = 6,
        [EnumMember]
        UserAlreadyExist = 7,
        [EnumMember]
        CannotProcessDbOperation = 8,
        [EnumMember]
        TryUpdateDifferentLogin = 9,
        [EnumMember]
        InsertInWrongPosition = 10,
        [EnumMember]
        MoveInWrongPosition = 11,
        [EnumMember]
        OperationFailed = 12,
        [EnumMember]
        PlaylistNotFound = 13,
        [EnumMember]
        TrackNotFound = 14,
        [EnumMember]
        InvalidEmail = 15,
        [EnumMember]
        EmailSuccessfullySend = 16,
        [EnumMember]
        EmailNotConfirmed = 17,
        [EnumMember]
        CannotSendEmail = 18
    }
}
