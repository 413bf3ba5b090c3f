/*
 * Who wrote a chat message; Assistant uses System for tools and contexts.
 */
namespace IF.Assistant.Abstractions.Roles
{
    public enum ChatRole
    {
        System,
        User,
        Assistant
    }
}
