using System.Collections.Generic;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Logging;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
    /// <summary>
    /// Resolves a path of tree nodes to the content stored there.
    /// </summary>
    public interface IContentProvider
    {
        /// <summary>
        /// Completes path to the xml
        /// </summary>
        /// <param name="path">
        /// Each path consists of the several nodes. Node has its name (eg. ParticleSystem#0)
        /// with index and type (eg. typeof(ParticleSystem)). 
        /// </param>
        /// <returns>xml or emtpy stirng, when using invalid path</returns>
        object GetContentByPath(TreeNode[] path);
    }

    /// <summary>
    /// State shared by all nodes while the tree is evaluated: the object stack, time, variables,
    /// content and the log.
    /// </summary>
    public interface IContext
    {
        #region change context members
        /// <summary>
        /// Pushes new context
        /// </summary>
        /// <param name="newObject">new parent object</param>
        /// <param name="newActivator"></param>
        void PushNewContext(object newObject, object newActivator);

        /// <summary>
        /// Pops first-in context
        /// </summary>
        void PopContext();
        #endregion

        #region error
        /// <summary>
        /// Error from C#, Sometimes needed to identify 
        /// what group is broken exactly
        /// </summary>
        string Error { get; set; }
        #endregion

        #region context const
        /// <summary>
        /// Parent object for all particles
        /// </summary>
        object Object { get;set; }

        /// <summary>
        /// Context for initial methods
        /// </summary>
        object Initial { get;set; }

        /// <summary>
        /// Activation context 
        /// </summary>
        object Activator { get; set; }

        /// <summary>
        /// For event processes (Used in AS3 code for getting current time)
        /// </summary>
        double Time { get; set; }

        /// <summary>
        /// For string object interaction
        /// </summary>
        List<object> Members { get; set; }

        /// <summary>
        /// For string object interaction
        /// </summary>
        IContentProvider Content { get; set; }

        /// <summary>
        /// Logger
        /// </summary>
        IJsTreeLog Log { get; set; }
        #endregion

        #region vars
        /// <summary>
        /// Gets value of var by name
        /// </summary>
        /// <param name="varName">name of variable</param>
        /// <returns>value of variable</returns>
        double GetVar(string varName);

        /// <summary>
        /// Sets variable with particular value
        /// </summary>
        /// <param name="varName">name of variable</param>
        /// <param name="value">value to assign</param>
        double SetVar(string varName, double value);

        /// <summary>
        /// Adds to variable value
        /// </summary>
        /// <param name="varName">name of variable</param>
        /// <param name="value">value to add</param>
        /// <returns></returns>
        double AddVar(string varName, double value);

        /// <summary>
        /// Resets all variables
        /// </summary>
        void ClearVars();
        #endregion
    }
}
