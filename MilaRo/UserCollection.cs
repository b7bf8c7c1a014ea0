/*
 * Mirrors the server's user list as a cached collection of User objects and keeps it in step from
 * two directions. Commands it sends (user new, user remove, user show) update the cache in their
 * response handlers. Watch events passed to Server_Event create, drop or reload cached users and
 * raise UserCreated, UserRemoved or UserChanged. Users added to the cache here are announced to
 * the register hook, and removed ones to the unregister hook.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace MilaRo
{
    public class UserCollection : MilaRoCollectionBase<User>
    {
        /// <summary>
        /// Backing delegates for the three public events; the On* methods raise them only when they
        /// are non-null.
        /// </summary>
        private EventHandler<UserEventArgs> myUserCreated;
        private EventHandler<UserEventArgs> myUserRemoved;
        private EventHandler<UserEventArgs> myUserChanged;

        internal UserCollection()
            : base()
        {
            ;
        }

        public event EventHandler<UserEventArgs> UserCreated
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                myUserCreated += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                myUserCreated -= value;
            }
        }

        public event EventHandler<UserEventArgs> UserRemoved
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                myUserRemoved += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                myUserRemoved -= value;
            }
        }

        public event EventHandler<UserEventArgs> UserChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                myUserChanged += value;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                myUserChanged -= value;
            }
        }

        /// <summary>
        /// Both checks run before any command is sent, so an empty name or password never reaches
        /// the server. The user is cached and registered only once the response is dispatched. If
        /// either step throws, a user remove command is sent for it and the exception is rethrown.
        /// </summary>
        public void Add(User instance, string password)
        {
            if (instance.Name == null || "" == instance.Name)
            {
                throw new InvalidOperationException("Cannot add an user with an empty user name.");
            }
            if (password == null || "" == password)
            {
                throw new InvalidOperationException("Cannot add an user with an empty password.");
            }
            SendServerRequest(
                string.Format("user new {0} {1}", instance.Name, password),
                new ServerResponseHandler(
                    delegate(object sender, ServerRequestArgs e)
                    {
                        try
                        {
                            InternalList[instance.Name] = instance;
                            SendObjectRegister(instance.Name, instance);
                        }
                        catch
                        {
                            this.Remove(instance);
                            throw;
                        }
                    }
                )
            );
        }

        /// <summary>
        /// Goes through the indexer and so through BaseGetObject. An unknown name therefore first
        /// gets an instance created and registered, and then the remove command is sent for it.
        /// </summary>
        public void Remove(string name)
        {
            Remove(this[name]);
        }

        /// <summary>
        /// Cache removal, unregistering and detaching the user's handler all wait for the response,
        /// so a queued remove leaves the user cached until it is replayed.
        /// </summary>
        public void Remove(User instance)
        {
            SendServerRequest(
                string.Format("user remove {0}", instance.Name),
                new ServerResponseHandler(
                    delegate(object sender, ServerRequestArgs e)
                    {
                        InternalList.Remove(instance.Name);
                        SendObjectUnregister(instance.Name, instance);
                        instance.DetachServerRequestHandler();
                    }
                )
            );
        }

        /// <summary>
        /// LoadList runs on the response root when the response is dispatched.
        /// </summary>
        public void List()
        {
            SendServerRequest(
                "user show",
                new ServerResponseHandler(
                    delegate(object sender, ServerRequestArgs e)
                    {
                        LoadList(e.Response.Document.DocumentElement);
                    }
                )
            );
        }

        /// <summary>
        /// Unlike the base indexer, this caches and may create instances, so reading an unknown
        /// name registers a new User.
        /// </summary>
        public override User this[string name]
        {
            get
            {
                return BaseGetObject(name);
            }
        }

        /// <summary>
        /// Each child element must carry a user attribute. An instance supplied by the request hook
        /// is cached as it is, without being refreshed from the list data; otherwise a new User is
        /// built from the element and registered. Names missing from the list stay in the cache.
        /// </summary>
        protected override void LoadList(XmlElement element)
        {
            foreach (XmlElement userNode in element.ChildNodes)
            {
                string userName = userNode.Attributes["user"].Value;
                User user = SendObjectRequest(userName);

                if (user == null)
                {
                    // No instance provided by software, create user from the data caqched with the list
                    user = new User();
                    ((IHintLoadable)user).LoadFromCachedXml(userNode);

                    SendObjectRegister(userName, user);
                }

                InternalList[userName] = user;
            }
        }

        internal void Server_Event(object sender, WatchEventArgs e)
        {
            EventMessage message = e.Message as EventMessage;
            // For every event code, the user name comes from the first child of the event
            // document.
            string userName = e.Message.Document.DocumentElement.ChildNodes[0].Attributes["user"].Value;
            switch (message.Code)
            {
                case WatchCodes.New:
                    {
                        // A New event replaces any cached user of the same name with a fresh
                        // instance built from the event data.
                        User user = new User(userName);
                        ((IHintLoadable)user).LoadFromCachedXml(e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement);

                        InternalList[user.Name] = user;
                        SendObjectRegister(user.Name, user);

                        OnUserCreated(new UserEventArgs(userName, user));
                    break;
                }
                case WatchCodes.Remove: {
                    User user = null;
                    InternalList.TryGetValue(userName, out user);

                    // Subscribers are told before the user leaves the cache. Instance is null when
                    // the user was never cached.
                    OnUserRemoved(new UserEventArgs(userName, user));

                    if (null != user)  {
                        InternalList.Remove(user.Name);
                        SendObjectUnregister(user.Name, user);
                        // After detaching, the removed instance's later requests only queue.
                        user.DetachServerRequestHandler();
                    }
                    break;
                }
                case WatchCodes.Data: {
                        // A data event for a user that is not cached is ignored.
                        User user = null;
                        InternalList.TryGetValue(userName, out user);
                        if (user != null) {
                            ((IHintLoadable)user).LoadFromCachedXml(e.Message.Document.DocumentElement.ChildNodes[0] as XmlElement);
                            OnUserChanged(new UserEventArgs(userName, user));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Each On* method raises its event with this collection as sender; an override must call
        /// the base method to keep subscribers notified.
        /// </summary>
        protected virtual void OnUserCreated(UserEventArgs e)  {
            if (myUserCreated != null)  {
                myUserCreated(this, e);
            }
        }

        protected virtual void OnUserChanged(UserEventArgs e)   {
            if (myUserChanged != null)  {
                myUserChanged(this, e);
            }
        }

        protected virtual void OnUserRemoved(UserEventArgs e)  {
            if (myUserRemoved != null)  {
                myUserRemoved(this, e);
            }
        }
    }

    /// <summary>
    /// Instance may be null, as for the removal of a user that was not cached.
    /// </summary>
    public class UserEventArgs : EventArgs
    {
        private User _instance;
        private string _name;

        public UserEventArgs(string name, User instance)
        {
            _instance = instance;
            _name = name;
        }

        public string Name
        {
            get { return _name; }
        }

        public User Instance
        {
            get
            {
                return _instance;
            }
        }
    }
}
