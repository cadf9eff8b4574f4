using App.Text;

namespace Core
{
    internal class AtomContext : NumberedMatch
    {
        private string m_GroupValue;
        private bool m_HasGroup;

        internal new string GetMatch()
        {
            return m_GroupValue;
        }

        private void SetGroupValue(string f)
        {
            m_GroupValue = f;
        }

        internal bool HasGroup()
        {
            return m_HasGroup;
        }

        private void SetHasGroup(bool f)
        {
            m_HasGroup = f;
        }

        internal string GetQualifiedName()
        {
            // The constructor has already appended the group to the name.
            return base.GetName();
        }

        internal new string GetValueStart()
        {
            return HasGroup() ? StringResources.GetString62() + GetMatch() + StringResources.GetString63() : null;
        }

        private AtomContext(ITextParam controller) : base(controller)
        {
            // The group is only taken when the base match succeeded. It is appended to the name,
            // and GetQualifiedName and GetValueStart then include it.
            if (base.IsValid() && base.GetMatch().Success)
            {
                SetGroupValue(base.GetMatch().Groups[StringResources.GetString64()].Value);
                base.SetName(base.GetName() + StringResources.GetString61() + GetMatch());
                SetHasGroup(true);
            }
        }

        public override string ToString()
        {
            if (!HasGroup()) 
                return base.GetName() + StringResources.GetString65();
            return ToStartString();
        }

        internal new static AtomContext Create(ITextParam controller)
        {
            return new AtomContext(controller);
        }
    }
}
