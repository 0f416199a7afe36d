/*
 * Loads the user-account state from a JSON file into a UserInfoState whose strings are never null.
 * A missing path, an empty payload or a listed read or parse failure each give a logged-out state
 * with a fixed Error message instead of throwing. Otherwise the private payload is copied across,
 * with null strings turned into empty ones.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SolnoRo.Core
{
    public sealed class UserInfoState
    {
        public bool LoggedIn { get; set; }
        public string Uid { get; set; } = "";
        /// <summary>
        /// Null means the file gave no count, which is different from a count of zero.
        /// </summary>
        public int? AvailableChars { get; set; }
        public string Status { get; set; } = "";
        public string Error { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }

    public sealed class UserInfoReader
    {
        public UserInfoState Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return new UserInfoState { Error = "未登录" };
            }
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    UserInfoPayload payload = (UserInfoPayload)new DataContractJsonSerializer(typeof(UserInfoPayload)).ReadObject(stream);
                    return payload == null ? new UserInfoState { Error = "用户信息为空" } : payload.ToState();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is SerializationException || ex is InvalidDataContractException)
            {
                return new UserInfoState { Error = "用户信息读取失败" };
            }
        }

        [DataContract]
        sealed class UserInfoPayload
        {
            /// <summary>
            /// A missing logged_in key reads as false, so an incomplete file counts as logged out.
            /// </summary>
            [DataMember(Name = "logged_in")] public bool LoggedIn { get; set; }
            [DataMember(Name = "uid")] public string Uid { get; set; }
            [DataMember(Name = "available_chars")] public int? AvailableChars { get; set; }
            [DataMember(Name = "status")] public string Status { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "updated_at")] public string UpdatedAt { get; set; }

            /// <summary>
            /// Copies each field and replaces null strings with empty ones, while AvailableChars
            /// keeps its null.
            /// </summary>
            public UserInfoState ToState()
            {
                return new UserInfoState
                {
                    LoggedIn = LoggedIn,
                    Uid = Uid ?? "",
                    AvailableChars = AvailableChars,
                    Status = Status ?? "",
                    Error = Error ?? "",
                    UpdatedAt = UpdatedAt ?? ""
                };
            }
        }
    }
}
