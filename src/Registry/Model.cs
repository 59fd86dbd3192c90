/*
 * Enumerations describing a registry dependency: its kind, animator parameter type, whether it is
 * required, its parameter passing mode and its scope.
 */
namespace Volund.Registry;

internal enum DependencyKind
{
    Method,
    Field,
    Property,
    AnimatorParameter,
    Prefab,
    Environment,
    Assumption,
    Type
}

internal enum AnimatorParameterType
{
    Float,
    Int,
    Bool,
    Trigger
}

internal enum ParamMode
{
    Value,
    Ref,
    Out,
    In
}

internal enum Scope
{
    Instance,
    Static
}
