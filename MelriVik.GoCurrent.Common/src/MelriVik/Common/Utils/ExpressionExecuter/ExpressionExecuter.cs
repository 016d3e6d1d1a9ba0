using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MelriVik.Common.Utils.ExpressionExecuter
{
  /// <summary>
  /// This class can be used to executes a method using the expression tree
  /// </summary>
  /// <typeparam name="TInterface">Type of the interface</typeparam>
  public static class ExpressionExecuter<TInterface>
  {
    /// <summary>
    /// Lookup is by name only, so TInterface must not overload the called method, or GetMethod
    /// throws AmbiguousMatchException.
    /// </summary>
    private const BindingFlags MethodBindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static |
                                                    BindingFlags.FlattenHierarchy | BindingFlags.InvokeMethod |
                                                    BindingFlags.ExactBinding;

    /// <summary>
    /// Execute a Method without return value
    /// </summary>
    /// <param name="instance">Instance of TInterface</param>
    /// <param name="expression">Expression tree</param>
    public static void Execute(object instance, Expression<Action<TInterface>> expression)
    {
      ExecuteBase(instance, expression);
    }

    /// <summary>
    /// Executes a method with return value
    /// </summary>
    /// <typeparam name="TReturnValue">Type of the return value</typeparam>
    /// <param name="instance">Instance of TInterface</param>
    /// <param name="expression">Expression tree</param>
    /// <returns>The result of the execution</returns>
    public static TReturnValue Execute<TReturnValue>(object instance, Expression<Func<TInterface, TReturnValue>> expression)
    {
      return (TReturnValue)ExecuteBase(instance, expression);
    }

    /// <summary>
    /// Executes a Method
    /// </summary>
    /// <param name="instance">Instance of TInterface</param>
    /// <param name="expression">Expression tree</param>
    /// <returns>The result of the execution or null if the method does not have a return value</returns>
    private static object ExecuteBase(object instance, LambdaExpression expression)
    {
      var methodCall = CastToMethodCallExpression(expression);
      // Only the name is taken from the expression. The MethodInfo comes from TInterface, so
      // instance must implement TInterface or Invoke throws TargetException.
      var method = GetMethodInfo(methodCall.Method.Name);
      // Arguments are evaluated before the call. An argument that uses the lambda's parameter
      // cannot compile on its own and throws here.
      var arguments = GetMethodArguments(methodCall);
      try
      {
        return method.Invoke(instance, arguments);
      }
      catch (System.Reflection.TargetInvocationException ex)
      {
        // Unwraps to the innermost exception so callers catch the target's exception type, not the
        // reflection wrapper. Rethrowing resets its stack trace.
        throw ex.GetBaseException();
      }
    }

    /// <summary>
    /// Gets the method info of the specified method name using the type of TInterface
    /// </summary>
    /// <param name="methodName">Method name to get the info for</param>
    /// <returns>Method info of the specified method name</returns>
    private static MethodInfo GetMethodInfo(string methodName)
    {
      var type = typeof(TInterface);
      var methodInfo = type.GetMethod(methodName, MethodBindingFlags);

      if (methodInfo == null) throw new InvalidOperationException("Could not get the method info for Operation '" + methodName + "' from type '" + type.FullName + "'");

      return methodInfo;
    }

    /// <summary>
    /// Casts a LambdaExpression to a MethodCallExpression
    /// </summary>
    /// <param name="expression">Lambda Expression to cast</param>
    /// <returns>Returns the cast method call expression</returns>
    private static MethodCallExpression CastToMethodCallExpression(LambdaExpression expression)
    {
      var methodCall = expression.Body as MethodCallExpression;
      // Only the outermost call is used. Its target object in the expression is ignored and
      // instance is invoked instead.
      if (methodCall == null) throw new ArgumentException("Argument must be a System.Linq.Expressions.MethodCallExpression", "expression");

      return methodCall;
    }

    /// <summary>
    /// Gets an array of method arguments
    /// </summary>
    /// <param name="method">Method call expression</param>
    /// <returns>Array of method arguments</returns>
    private static object[] GetMethodArguments(MethodCallExpression method)
    {
      return method.Arguments.Select(GetArgumentValue).ToArray();
    }

    /// <summary>
    /// Gets a value of a passed expression
    /// </summary>
    /// <param name="argumentExpression">Input expression</param>
    /// <returns>Returns the value of the expression</returns>
    private static object GetArgumentValue(Expression argumentExpression)
    {
      // Each argument is compiled and run on its own, so captured variables are read at the moment
      // of the call.
      return Expression.Lambda(argumentExpression).Compile().DynamicInvoke();
    }
  }
}
